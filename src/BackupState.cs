/// <summary>
/// State of the backup service.
/// </summary>
internal enum BackupState { Idle, Ready, Running, Error }
