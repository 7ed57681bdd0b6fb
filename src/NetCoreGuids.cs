 /// <summary>
 /// Holds the GUID strings used by the Guid attributes on the COM class and interface.
 /// </summary>
 sealed class NetCoreGuids
 {
   public const string NetCoreClass      = "D2982544-460C-47EC-B300-D605049A6B38";
   public const string NetCoreInterface  = "A360AABA-ACFB-4AC0-AEB0-334213B8409E";
 }
