namespace Database.NET.Structures
{
    // This is where we release any locks
    internal interface ILockableResource { void ReleaseLock(); void RoleBack(System.IO.Stream stream); }
}
