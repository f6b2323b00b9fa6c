namespace WelsaTo.Cli.Services;

using System;

/// <summary>
/// Represents generic CLI errors raised by the package command handler.
/// </summary>
public class PackageCliException : Exception
{
    public PackageCliException()
    {
    }

    public PackageCliException(string message)
        : base(message)
    {
    }

    public PackageCliException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Represents CLI validation failures that should result in a non-zero exit code.
/// </summary>
public class PackageCliValidationException : PackageCliException
{
    public PackageCliValidationException()
    {
    }

    public PackageCliValidationException(string message)
        : base(message)
    {
    }

    public PackageCliValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Represents file system related errors encountered by the CLI.
/// </summary>
public class PackageCliFileException : PackageCliException
{
    public PackageCliFileException()
    {
    }

    public PackageCliFileException(string message)
        : base(message)
    {
    }

    public PackageCliFileException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
