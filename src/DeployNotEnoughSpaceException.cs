namespace EventsMigrator;

/// <summary>
/// Raised when the destination drive has less free space than the file to deploy.
/// </summary>
public class DeployNotEnoughSpaceException : Exception
{
    public DeployNotEnoughSpaceException(string message) : base(message)
    {
    }
}
