namespace WelsaTo.Cli.Models;

public sealed record WorkspaceDoctorApiContext(Guid WorkspaceId, Uri ApiBaseUri, string AccessToken);

/// <summary>
/// The report of a workspace diagnostics run.
/// </summary>
public sealed record WorkspaceDoctorResultCliDto
{
    public Guid WorkspaceId { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public IReadOnlyList<WorkspaceDoctorCheckCliDto> Checks { get; init; } = Array.Empty<WorkspaceDoctorCheckCliDto>();
    /// <summary>
    /// Overall outcome of the checks; the doctor command exits 0 whether this is true or false.
    /// </summary>
    public bool IsSuccess { get; init; }
}

public sealed record WorkspaceDoctorCheckCliDto
{
    public string Name { get; init; } = string.Empty;
    public bool IsSuccess { get; init; }
    public string? Message { get; init; }
}
