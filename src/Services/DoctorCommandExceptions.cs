using System;
using System.Net;

namespace WelsaTo.Cli.Services;

/// <summary>
/// Base exception for doctor command failures.
/// </summary>
public class DoctorCliException : Exception
{
    public DoctorCliException()
    {
    }

    public DoctorCliException(string message)
        : base(message)
    {
    }

    public DoctorCliException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Represents validation errors surfaced from the Doctor API.
/// </summary>
public sealed class DoctorCliValidationException : DoctorCliException
{
    public DoctorCliValidationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Represents transport/API failures (authentication, connectivity, etc.).
/// </summary>
public sealed class DoctorCliRequestException : DoctorCliException
{
    public DoctorCliRequestException(string message, string detail, HttpStatusCode statusCode)
        : base(message)
    {
        Detail = detail;
        StatusCode = statusCode;
    }

    public string Detail { get; }

    public HttpStatusCode StatusCode { get; }
}
