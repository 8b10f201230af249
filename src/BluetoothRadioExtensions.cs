using InTheHand.Net.Bluetooth;

namespace NotVPR_SideProjecktForVpr_FreeTime
{
    /// <summary>
    /// BluetoothRadio.IsSupported, which the package's 4.x API no longer has.
    /// </summary>
    static class BluetoothRadioExtensions
    {
        extension(BluetoothRadio)
        {
            // BluetoothRadio.Default throws where there is no Bluetooth stack.
            public static bool IsSupported
            {
                get
                {
                    try { return BluetoothRadio.Default != null; }
                    catch { return false; }
                }
            }
        }
    }
}
