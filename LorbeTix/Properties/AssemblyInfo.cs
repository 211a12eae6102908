using System.Runtime.InteropServices;

// The GUID names the uninstall entry that Install() writes and Uninstall() removes.
[assembly: Guid("bfe3374f-29aa-4a6d-a6f4-de5262f09b04")]
