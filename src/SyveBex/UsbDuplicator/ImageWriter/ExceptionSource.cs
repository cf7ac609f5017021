namespace SyveBex.UsbDuplicator.ImageWriter
{
    /// <summary>
    /// The step of a write that failed.
    /// </summary>
    internal enum ExceptionSource
    {
        SourceImagePath,
        ReadError,
        WriteError,
        UnableToAccessDevice,
        UnableToAccessVolume,
        UnableToLockVolume,
        UnableToUnlockVolume,
        UnableToDismountVolume,
        UnableToDetermineDriveSize,
        OperationCancelled
    }
}
