namespace DeviceManager.WPF
{
    /// <summary>
    /// The portal's member types that the screen access tells apart.
    /// </summary>
    public enum MemberTypes
    {
        Manufacturer = 5,
        User = 6
    }
}
