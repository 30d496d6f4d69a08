/*
 * Decides whether an attached Android UsbDevice is one this serial layer handles. It reads the
 * device's vendor and product IDs and matches them against a fixed table of pairs. It also
 * declares two contracts: one for a USB serial port and one for whatever receives that port's data
 * and events. IsDeviceSupported returns true only when both IDs exactly equal some table entry.
 * The table is static and built once when the type is initialized, so every call shares it and
 * nothing has to be set up before asking. The interfaces carry no code of their own; they fix only
 * the calls through which a port is opened, configured, written to, fed incoming bytes and closed,
 * and through which data and line events are passed on.
 */
using Android.Hardware.Usb;

namespace com.ixberel.portable.serial
{
    /// <summary>
    /// Holds no instance state, and its one method is static, so callers use
    /// SerialDeviceIds.IsDeviceSupported directly without creating an instance. The class is not
    /// marked static, so it can still be constructed, though an instance gives access to nothing
    /// extra.
    /// </summary>
    public class SerialDeviceIds
    {
        /// <summary>
        /// Each entry pairs a vendor ID with a product ID, both written as hex values no larger
        /// than 0xFFFF. A device matches an entry only when both fields equal the device's IDs. The
        /// list spans many vendor IDs, and a product ID alone identifies nothing: 0x6001, for
        /// instance, appears under vendors 0x0403, 0x1A79 and 0x1BC9. Order has no effect on the
        /// answer, and a pair listed more than once just matches at its first position. The
        /// readonly modifier fixes only the array reference; its slots could still be reassigned
        /// inside this class, which the shown code never does. Adding a pair here is enough for
        /// IsDeviceSupported to return true for that device.
        /// </summary>
        private static readonly ConcreteDevice[] FtdiDevices = new[] {
            new ConcreteDevice( 0x0403, 0x6001 ),
            new ConcreteDevice( 0x0403, 0x6006 ),
            new ConcreteDevice( 0x0403, 0x6010 ),
            new ConcreteDevice( 0x0403, 0x6011 ),
            new ConcreteDevice( 0x0403, 0x6014 ),
            new ConcreteDevice( 0x0403, 0x6015 ),
            new ConcreteDevice( 0x0403, 0x8372 ),
            new ConcreteDevice( 0x0403, 0xFBFA ),
            new ConcreteDevice( 0x0403, 0x6002 ),
            new ConcreteDevice( 0x0403, 0x9E90 ),
            new ConcreteDevice( 0x0403, 0x9F80 ),
            new ConcreteDevice( 0x0403, 0xA6D0 ),
            new ConcreteDevice( 0x0403, 0xABB8 ),
            new ConcreteDevice( 0x0403, 0xABB9 ),
            new ConcreteDevice( 0x0403, 0xB810 ),
            new ConcreteDevice( 0x0403, 0xB811 ),
            new ConcreteDevice( 0x0403, 0xB812 ),
            new ConcreteDevice( 0x0403, 0xBAF8 ),
            new ConcreteDevice( 0x0403, 0xBCD8 ),
            new ConcreteDevice( 0x0403, 0xBCD9 ),
            new ConcreteDevice( 0x0403, 0xBCDA ),
            new ConcreteDevice( 0x0403, 0xBDC8 ),
            new ConcreteDevice( 0x0403, 0xBFD8 ),
            new ConcreteDevice( 0x0403, 0xBFD9 ),
            new ConcreteDevice( 0x0403, 0xBFDA ),
            new ConcreteDevice( 0x0403, 0xBFDB ),
            new ConcreteDevice( 0x0403, 0xBFDC ),
            new ConcreteDevice( 0x0403, 0xBFDD ),
            new ConcreteDevice( 0x0403, 0xC1E0 ),
            new ConcreteDevice( 0x0403, 0xC7D0 ),
            new ConcreteDevice( 0x0403, 0xC850 ),
            new ConcreteDevice( 0x0403, 0xC991 ),
            new ConcreteDevice( 0x0403, 0xCAA0 ),
            new ConcreteDevice( 0x0403, 0xCC48 ),
            new ConcreteDevice( 0x0403, 0xCC49 ),
            new ConcreteDevice( 0x0403, 0xCC4A ),
            new ConcreteDevice( 0x0403, 0xCFF8 ),
            new ConcreteDevice( 0x0403, 0xD010 ),
            new ConcreteDevice( 0x0403, 0xD011 ),
            new ConcreteDevice( 0x0403, 0xD012 ),
            new ConcreteDevice( 0x0403, 0xD013 ),
            new ConcreteDevice( 0x0403, 0xD014 ),
            new ConcreteDevice( 0x0403, 0xD015 ),
            new ConcreteDevice( 0x0403, 0xD016 ),
            new ConcreteDevice( 0x0403, 0xD017 ),
            new ConcreteDevice( 0x0403, 0xD070 ),
            new ConcreteDevice( 0x0403, 0xD071 ),
            new ConcreteDevice( 0x0403, 0xD678 ),
            new ConcreteDevice( 0x0403, 0xD738 ),
            new ConcreteDevice( 0x0403, 0xD739 ),
            new ConcreteDevice( 0x0403, 0xD780 ),
            new ConcreteDevice( 0x0403, 0xF070 ),
            new ConcreteDevice( 0x0403, 0xD388 ),
            new ConcreteDevice( 0x0403, 0xD389 ),
            new ConcreteDevice( 0x0403, 0xD38A ),
            new ConcreteDevice( 0x0403, 0xD38B ),
            new ConcreteDevice( 0x0403, 0xD38C ),
            new ConcreteDevice( 0x0403, 0xD38D ),
            new ConcreteDevice( 0x0403, 0xD38E ),
            new ConcreteDevice( 0x0403, 0xD38F ),
            new ConcreteDevice( 0x0403, 0xD491 ),
            new ConcreteDevice( 0x0403, 0xDA70 ),
            new ConcreteDevice( 0x0403, 0xDA71 ),
            new ConcreteDevice( 0x0403, 0xDA72 ),
            new ConcreteDevice( 0x0403, 0xDA73 ),
            new ConcreteDevice( 0x0403, 0xDA74 ),
            new ConcreteDevice( 0x0403, 0xDAF8 ),
            new ConcreteDevice( 0x0403, 0xDAF9 ),
            new ConcreteDevice( 0x0403, 0xDAFA ),
            new ConcreteDevice( 0x0403, 0xDAFB ),
            new ConcreteDevice( 0x0403, 0xDAFC ),
            new ConcreteDevice( 0x0403, 0xDAFD ),
            new ConcreteDevice( 0x0403, 0xDAFE ),
            new ConcreteDevice( 0x0403, 0xDAFF ),
            new ConcreteDevice( 0x0403, 0xDC00 ),
            new ConcreteDevice( 0x0403, 0xDC01 ),
            new ConcreteDevice( 0x0403, 0xDD20 ),
            new ConcreteDevice( 0x0403, 0xDF28 ),
            new ConcreteDevice( 0x0403, 0xDF30 ),
            new ConcreteDevice( 0x0403, 0xDF32 ),
            new ConcreteDevice( 0x0403, 0xDF31 ),
            new ConcreteDevice( 0x0403, 0xDF33 ),
            new ConcreteDevice( 0x0403, 0xDF35 ),
            new ConcreteDevice( 0x0403, 0xE050 ),
            new ConcreteDevice( 0x0403, 0xC006 ),
            new ConcreteDevice( 0x0403, 0xE000 ),
            new ConcreteDevice( 0x0403, 0xE001 ),
            new ConcreteDevice( 0x0403, 0xE002 ),
            new ConcreteDevice( 0x0403, 0xE004 ),
            new ConcreteDevice( 0x0403, 0xE006 ),
            new ConcreteDevice( 0x0403, 0xE008 ),
            new ConcreteDevice( 0x0403, 0xE009 ),
            new ConcreteDevice( 0x0403, 0xE00A ),
            new ConcreteDevice( 0x0403, 0xE0E8 ),
            new ConcreteDevice( 0x0403, 0xE0E9 ),
            new ConcreteDevice( 0x0403, 0xE0EA ),
            new ConcreteDevice( 0x0403, 0xE0EB ),
            new ConcreteDevice( 0x0403, 0xE0EC ),
            new ConcreteDevice( 0x0403, 0xE0EE ),
            new ConcreteDevice( 0x0403, 0xE0EF ),
            new ConcreteDevice( 0x0403, 0xE0F0 ),
            new ConcreteDevice( 0x0403, 0xE0F1 ),
            new ConcreteDevice( 0x0403, 0xE0F2 ),
            new ConcreteDevice( 0x0403, 0xE0F3 ),
            new ConcreteDevice( 0x0403, 0xE0F4 ),
            new ConcreteDevice( 0x0403, 0xE0F5 ),
            new ConcreteDevice( 0x0403, 0xE0F6 ),
            new ConcreteDevice( 0x0403, 0xE0F7 ),
            new ConcreteDevice( 0x0403, 0xE40B ),
            new ConcreteDevice( 0x0403, 0xF068 ),
            new ConcreteDevice( 0x0403, 0xF069 ),
            new ConcreteDevice( 0x0403, 0xF06A ),
            new ConcreteDevice( 0x0403, 0xF06B ),
            new ConcreteDevice( 0x0403, 0xF06C ),
            new ConcreteDevice( 0x0403, 0xF06D ),
            new ConcreteDevice( 0x0403, 0xF06E ),
            new ConcreteDevice( 0x0403, 0xF06F ),
            new ConcreteDevice( 0x0403, 0xFB58 ),
            new ConcreteDevice( 0x0403, 0xFB5A ),
            new ConcreteDevice( 0x0403, 0xFB5B ),
            new ConcreteDevice( 0x0403, 0xFB59 ),
            new ConcreteDevice( 0x0403, 0xFB5C ),
            new ConcreteDevice( 0x0403, 0xFB5D ),
            new ConcreteDevice( 0x0403, 0xFB5E ),
            new ConcreteDevice( 0x0403, 0xFB5F ),
            new ConcreteDevice( 0x0403, 0xE520 ),
            new ConcreteDevice( 0x0403, 0xE548 ),
            new ConcreteDevice( 0x0403, 0xE6C8 ),
            new ConcreteDevice( 0x0403, 0xE700 ),
            new ConcreteDevice( 0x0403, 0xE808 ),
            new ConcreteDevice( 0x0403, 0xE809 ),
            new ConcreteDevice( 0x0403, 0xE80A ),
            new ConcreteDevice( 0x0403, 0xE80B ),
            new ConcreteDevice( 0x0403, 0xE80C ),
            new ConcreteDevice( 0x0403, 0xE80D ),
            new ConcreteDevice( 0x0403, 0xE80E ),
            new ConcreteDevice( 0x0403, 0xE80F ),
            new ConcreteDevice( 0x0403, 0xE888 ),
            new ConcreteDevice( 0x0403, 0xE889 ),
            new ConcreteDevice( 0x0403, 0xE88A ),
            new ConcreteDevice( 0x0403, 0xE88B ),
            new ConcreteDevice( 0x0403, 0xE88C ),
            new ConcreteDevice( 0x0403, 0xE88D ),
            new ConcreteDevice( 0x0403, 0xE88E ),
            new ConcreteDevice( 0x0403, 0xE88F ),
            new ConcreteDevice( 0x0403, 0xEA90 ),
            new ConcreteDevice( 0x0403, 0xEBE0 ),
            new ConcreteDevice( 0x0403, 0xEC88 ),
            new ConcreteDevice( 0x0403, 0xEC89 ),
            new ConcreteDevice( 0x0403, 0xED22 ),
            new ConcreteDevice( 0x0403, 0xED74 ),
            new ConcreteDevice( 0x0403, 0xED73 ),
            new ConcreteDevice( 0x0403, 0xED72 ),
            new ConcreteDevice( 0x0403, 0xED71 ),
            new ConcreteDevice( 0x0403, 0xEE18 ),
            new ConcreteDevice( 0x0403, 0xEEE8 ),
            new ConcreteDevice( 0x0403, 0xEEE9 ),
            new ConcreteDevice( 0x0403, 0xEEEA ),
            new ConcreteDevice( 0x0403, 0xEEEB ),
            new ConcreteDevice( 0x0403, 0xEEEC ),
            new ConcreteDevice( 0x0403, 0xEEED ),
            new ConcreteDevice( 0x0403, 0xEEEE ),
            new ConcreteDevice( 0x0403, 0xEEEF ),
            new ConcreteDevice( 0x0403, 0xEF50 ),
            new ConcreteDevice( 0x0403, 0xEF51 ),
            new ConcreteDevice( 0x0403, 0xF0C0 ),
            new ConcreteDevice( 0x0403, 0xF0C8 ),
            new ConcreteDevice( 0x0403, 0xF0E9 ),
            new ConcreteDevice( 0x0403, 0xF0EE ),
            new ConcreteDevice( 0x0403, 0xF208 ),
            new ConcreteDevice( 0x0403, 0xF2D0 ),
            new ConcreteDevice( 0x0403, 0xF3C0 ),
            new ConcreteDevice( 0x0403, 0xF3C1 ),
            new ConcreteDevice( 0x0403, 0xF3C2 ),
            new ConcreteDevice( 0x0403, 0xF448 ),
            new ConcreteDevice( 0x0403, 0xF449 ),
            new ConcreteDevice( 0x0403, 0xF44A ),
            new ConcreteDevice( 0x0403, 0xF44B ),
            new ConcreteDevice( 0x0403, 0xF44C ),
            new ConcreteDevice( 0x0403, 0xF460 ),
            new ConcreteDevice( 0x0403, 0xF680 ),
            new ConcreteDevice( 0x0403, 0xF850 ),
            new ConcreteDevice( 0x0403, 0xF9D0 ),
            new ConcreteDevice( 0x0403, 0xF9D1 ),
            new ConcreteDevice( 0x0403, 0xF9D2 ),
            new ConcreteDevice( 0x0403, 0xF9D3 ),
            new ConcreteDevice( 0x0403, 0xF9D4 ),
            new ConcreteDevice( 0x0403, 0xF9D5 ),
            new ConcreteDevice( 0x0403, 0xFA00 ),
            new ConcreteDevice( 0x0403, 0xFA01 ),
            new ConcreteDevice( 0x0403, 0xFA02 ),
            new ConcreteDevice( 0x0403, 0xFA03 ),
            new ConcreteDevice( 0x0403, 0xFA04 ),
            new ConcreteDevice( 0x0403, 0xFA05 ),
            new ConcreteDevice( 0x0403, 0xFA06 ),
            new ConcreteDevice( 0x0403, 0xFA78 ),
            new ConcreteDevice( 0x0403, 0xFAD0 ),
            new ConcreteDevice( 0x0403, 0xFAF0 ),
            new ConcreteDevice( 0x0403, 0xFC70 ),
            new ConcreteDevice( 0x0403, 0xFC71 ),
            new ConcreteDevice( 0x0403, 0xFC72 ),
            new ConcreteDevice( 0x0403, 0xFC73 ),
            new ConcreteDevice( 0x0403, 0xFC82 ),
            new ConcreteDevice( 0x0403, 0xFC8A ),
            new ConcreteDevice( 0x0403, 0xFC8B ),
            new ConcreteDevice( 0x0403, 0xFC60 ),
            new ConcreteDevice( 0x0403, 0xFD60 ),
            new ConcreteDevice( 0x0403, 0xFF20 ),
            new ConcreteDevice( 0x0403, 0xF857 ),
            new ConcreteDevice( 0x0403, 0xFA10 ),
            new ConcreteDevice( 0x0403, 0xFA88 ),
            new ConcreteDevice( 0x0403, 0xFB99 ),
            new ConcreteDevice( 0x0403, 0xFC08 ),
            new ConcreteDevice( 0x0403, 0xFC09 ),
            new ConcreteDevice( 0x0403, 0xFC0A ),
            new ConcreteDevice( 0x0403, 0xFC0B ),
            new ConcreteDevice( 0x0403, 0xFC0C ),
            new ConcreteDevice( 0x0403, 0xFC0D ),
            new ConcreteDevice( 0x0403, 0xFC0E ),
            new ConcreteDevice( 0x0403, 0xFC0F ),
            new ConcreteDevice( 0x0403, 0xFE38 ),
            new ConcreteDevice( 0x0403, 0xFF00 ),
            new ConcreteDevice( 0x0403, 0xFF38 ),
            new ConcreteDevice( 0x0403, 0xFF39 ),
            new ConcreteDevice( 0x0403, 0xFF3A ),
            new ConcreteDevice( 0x0403, 0xFF3B ),
            new ConcreteDevice( 0x0403, 0xFF3C ),
            new ConcreteDevice( 0x0403, 0xFF3D ),
            new ConcreteDevice( 0x0403, 0xFF3E ),
            new ConcreteDevice( 0x0403, 0xFF3F ),
            new ConcreteDevice( 0x0403, 0xFFA8 ),
            new ConcreteDevice( 0x0403, 0xFA33 ),
            new ConcreteDevice( 0x0403, 0x8A98 ),
            new ConcreteDevice( 0x03EB, 0x2109 ),
            new ConcreteDevice( 0x0456, 0xF000 ),
            new ConcreteDevice( 0x0456, 0xF001 ),
            new ConcreteDevice( 0x04D8, 0x000A ),
            new ConcreteDevice( 0x0584, 0xB020 ),
            new ConcreteDevice( 0x0647, 0x0100 ),
            new ConcreteDevice( 0x06CE, 0x8311 ),
            new ConcreteDevice( 0x06D3, 0x0284 ),
            new ConcreteDevice( 0x0856, 0xAC01 ),
            new ConcreteDevice( 0x0856, 0xAC02 ),
            new ConcreteDevice( 0x0856, 0xAC03 ),
            new ConcreteDevice( 0x0856, 0xAC11 ),
            new ConcreteDevice( 0x0856, 0xAC12 ),
            new ConcreteDevice( 0x0856, 0xAC16 ),
            new ConcreteDevice( 0x0856, 0xAC17 ),
            new ConcreteDevice( 0x0856, 0xAC18 ),
            new ConcreteDevice( 0x0856, 0xAC19 ),
            new ConcreteDevice( 0x0856, 0xAC25 ),
            new ConcreteDevice( 0x0856, 0xAC26 ),
            new ConcreteDevice( 0x0856, 0xAC27 ),
            new ConcreteDevice( 0x0856, 0xAC33 ),
            new ConcreteDevice( 0x0856, 0xAC34 ),
            new ConcreteDevice( 0x0856, 0xAC49 ),
            new ConcreteDevice( 0x0856, 0xAC50 ),
            new ConcreteDevice( 0x0856, 0xBA02 ),
            new ConcreteDevice( 0x093C, 0x0601 ),
            new ConcreteDevice( 0x093C, 0x0701 ),
            new ConcreteDevice( 0x0ACD, 0x0300 ),
            new ConcreteDevice( 0x0B39, 0x0103 ),
            new ConcreteDevice( 0x0B39, 0x0421 ),
            new ConcreteDevice( 0x0C26, 0x0004 ),
            new ConcreteDevice( 0x0C26, 0x0018 ),
            new ConcreteDevice( 0x0C26, 0x0009 ),
            new ConcreteDevice( 0x0C26, 0x000A ),
            new ConcreteDevice( 0x0C26, 0x000B ),
            new ConcreteDevice( 0x0C26, 0x000C ),
            new ConcreteDevice( 0x0C26, 0x000D ),
            new ConcreteDevice( 0x0C26, 0x0010 ),
            new ConcreteDevice( 0x0C26, 0x0011 ),
            new ConcreteDevice( 0x0C26, 0x0012 ),
            new ConcreteDevice( 0x0C26, 0x0013 ),
            new ConcreteDevice( 0x0C33, 0x0010 ),
            new ConcreteDevice( 0x0C52, 0x2101 ),
            new ConcreteDevice( 0x0C52, 0x2101 ),
            new ConcreteDevice( 0x0C52, 0x2102 ),
            new ConcreteDevice( 0x0C52, 0x2103 ),
            new ConcreteDevice( 0x0C52, 0x2104 ),
            new ConcreteDevice( 0x0C52, 0x9020 ),
            new ConcreteDevice( 0x0C52, 0x2211 ),
            new ConcreteDevice( 0x0C52, 0x2221 ),
            new ConcreteDevice( 0x0C52, 0x2212 ),
            new ConcreteDevice( 0x0C52, 0x2222 ),
            new ConcreteDevice( 0x0C52, 0x2213 ),
            new ConcreteDevice( 0x0C52, 0x2223 ),
            new ConcreteDevice( 0x0C52, 0x2411 ),
            new ConcreteDevice( 0x0C52, 0x2421 ),
            new ConcreteDevice( 0x0C52, 0x2431 ),
            new ConcreteDevice( 0x0C52, 0x2441 ),
            new ConcreteDevice( 0x0C52, 0x2412 ),
            new ConcreteDevice( 0x0C52, 0x2422 ),
            new ConcreteDevice( 0x0C52, 0x2432 ),
            new ConcreteDevice( 0x0C52, 0x2442 ),
            new ConcreteDevice( 0x0C52, 0x2413 ),
            new ConcreteDevice( 0x0C52, 0x2423 ),
            new ConcreteDevice( 0x0C52, 0x2433 ),
            new ConcreteDevice( 0x0C52, 0x2443 ),
            new ConcreteDevice( 0x0C52, 0x2811 ),
            new ConcreteDevice( 0x0C52, 0x2821 ),
            new ConcreteDevice( 0x0C52, 0x2831 ),
            new ConcreteDevice( 0x0C52, 0x2841 ),
            new ConcreteDevice( 0x0C52, 0x2851 ),
            new ConcreteDevice( 0x0C52, 0x2861 ),
            new ConcreteDevice( 0x0C52, 0x2871 ),
            new ConcreteDevice( 0x0C52, 0x2881 ),
            new ConcreteDevice( 0x0C52, 0x2812 ),
            new ConcreteDevice( 0x0C52, 0x2822 ),
            new ConcreteDevice( 0x0C52, 0x2832 ),
            new ConcreteDevice( 0x0C52, 0x2842 ),
            new ConcreteDevice( 0x0C52, 0x2852 ),
            new ConcreteDevice( 0x0C52, 0x2862 ),
            new ConcreteDevice( 0x0C52, 0x2872 ),
            new ConcreteDevice( 0x0C52, 0x2882 ),
            new ConcreteDevice( 0x0C52, 0x2813 ),
            new ConcreteDevice( 0x0C52, 0x2823 ),
            new ConcreteDevice( 0x0C52, 0x2833 ),
            new ConcreteDevice( 0x0C52, 0x2843 ),
            new ConcreteDevice( 0x0C52, 0x2853 ),
            new ConcreteDevice( 0x0C52, 0x2863 ),
            new ConcreteDevice( 0x0C52, 0x2873 ),
            new ConcreteDevice( 0x0C52, 0x2883 ),
            new ConcreteDevice( 0x0C52, 0xA02A ),
            new ConcreteDevice( 0x0C52, 0xA02B ),
            new ConcreteDevice( 0x0C52, 0xA02C ),
            new ConcreteDevice( 0x0C52, 0xA02D ),
            new ConcreteDevice( 0x0C6C, 0x04B2 ),
            new ConcreteDevice( 0x0C7D, 0x0005 ),
            new ConcreteDevice( 0x0D3A, 0x0300 ),
            new ConcreteDevice( 0x0D46, 0x2020 ),
            new ConcreteDevice( 0x0D46, 0x2021 ),
            new ConcreteDevice( 0x0DCD, 0x0001 ),
            new ConcreteDevice( 0x0F94, 0x0001 ),
            new ConcreteDevice( 0x0F94, 0x0005 ),
            new ConcreteDevice( 0x0FD8, 0x0001 ),
            new ConcreteDevice( 0x103E, 0x03E8 ),
            new ConcreteDevice( 0x104D, 0x3000 ),
            new ConcreteDevice( 0x104D, 0x3002 ),
            new ConcreteDevice( 0x104D, 0x3006 ),
            new ConcreteDevice( 0x1209, 0x1002 ),
            new ConcreteDevice( 0x1209, 0x1006 ),
            new ConcreteDevice( 0x128D, 0x0001 ),
            new ConcreteDevice( 0x1342, 0x0202 ),
            new ConcreteDevice( 0x1457, 0x5118 ),
            new ConcreteDevice( 0x15BA, 0x0003 ),
            new ConcreteDevice( 0x15BA, 0x002B ),
            new ConcreteDevice( 0x1781, 0x0C30 ),
            new ConcreteDevice( 0x2100, 0x9001 ),
            new ConcreteDevice( 0x2100, 0x9E50 ),
            new ConcreteDevice( 0x2100, 0x9E51 ),
            new ConcreteDevice( 0x2100, 0x9E52 ),
            new ConcreteDevice( 0x2100, 0x9E53 ),
            new ConcreteDevice( 0x2100, 0x9E54 ),
            new ConcreteDevice( 0x2100, 0x9E55 ),
            new ConcreteDevice( 0x2100, 0x9E56 ),
            new ConcreteDevice( 0x2100, 0x9E57 ),
            new ConcreteDevice( 0x2100, 0x9E58 ),
            new ConcreteDevice( 0x2100, 0x9E59 ),
            new ConcreteDevice( 0x2100, 0x9E5A ),
            new ConcreteDevice( 0x2100, 0x9E5B ),
            new ConcreteDevice( 0x2100, 0x9E5C ),
            new ConcreteDevice( 0x2100, 0x9E5D ),
            new ConcreteDevice( 0x2100, 0x9E5E ),
            new ConcreteDevice( 0x2100, 0x9E5F ),
            new ConcreteDevice( 0x2100, 0x9E60 ),
            new ConcreteDevice( 0x2100, 0x9E61 ),
            new ConcreteDevice( 0x2100, 0x9E62 ),
            new ConcreteDevice( 0x2100, 0x9E63 ),
            new ConcreteDevice( 0x2100, 0x9E64 ),
            new ConcreteDevice( 0x2100, 0x9E65 ),
            new ConcreteDevice( 0x2100, 0x9E65 ),
            new ConcreteDevice( 0x2100, 0x9E66 ),
            new ConcreteDevice( 0x2100, 0x9E67 ),
            new ConcreteDevice( 0x2100, 0x9E68 ),
            new ConcreteDevice( 0x2100, 0x9E69 ),
            new ConcreteDevice( 0x2100, 0x9E6A ),
            new ConcreteDevice( 0x0403, 0xE0A0 ),
            new ConcreteDevice( 0x0403, 0xE0A1 ),
            new ConcreteDevice( 0x1A72, 0x1000 ),
            new ConcreteDevice( 0x1A72, 0x1001 ),
            new ConcreteDevice( 0x1A72, 0x1002 ),
            new ConcreteDevice( 0x1A72, 0x1005 ),
            new ConcreteDevice( 0x1A72, 0x1007 ),
            new ConcreteDevice( 0x1A72, 0x1008 ),
            new ConcreteDevice( 0x1A72, 0x1009 ),
            new ConcreteDevice( 0x1A72, 0x100D ),
            new ConcreteDevice( 0x1A72, 0x100E ),
            new ConcreteDevice( 0x1A72, 0x100F ),
            new ConcreteDevice( 0x1A72, 0x1011 ),
            new ConcreteDevice( 0x1A72, 0x1012 ),
            new ConcreteDevice( 0x1A72, 0x1013 ),
            new ConcreteDevice( 0x1A72, 0x1014 ),
            new ConcreteDevice( 0x1A72, 0x1015 ),
            new ConcreteDevice( 0x1A72, 0x1016 ),
            new ConcreteDevice( 0x165C, 0x0002 ),
            new ConcreteDevice( 0x1A79, 0x6001 ),
            new ConcreteDevice( 0x1B3D, 0x0100 ),
            new ConcreteDevice( 0x1B3D, 0x0101 ),
            new ConcreteDevice( 0x1B3D, 0x0102 ),
            new ConcreteDevice( 0x1B3D, 0x0103 ),
            new ConcreteDevice( 0x1B3D, 0x0104 ),
            new ConcreteDevice( 0x1B3D, 0x0105 ),
            new ConcreteDevice( 0x1B3D, 0x0106 ),
            new ConcreteDevice( 0x1B3D, 0x0107 ),
            new ConcreteDevice( 0x1B3D, 0x0108 ),
            new ConcreteDevice( 0x1B3D, 0x0109 ),
            new ConcreteDevice( 0x1B3D, 0x010A ),
            new ConcreteDevice( 0x1B3D, 0x010B ),
            new ConcreteDevice( 0x1B3D, 0x010C ),
            new ConcreteDevice( 0x1B3D, 0x010D ),
            new ConcreteDevice( 0x1B3D, 0x010E ),
            new ConcreteDevice( 0x1B3D, 0x010F ),
            new ConcreteDevice( 0x1B3D, 0x0110 ),
            new ConcreteDevice( 0x1B3D, 0x0111 ),
            new ConcreteDevice( 0x1B3D, 0x0112 ),
            new ConcreteDevice( 0x1B3D, 0x0113 ),
            new ConcreteDevice( 0x1B3D, 0x0114 ),
            new ConcreteDevice( 0x1B3D, 0x0115 ),
            new ConcreteDevice( 0x1B3D, 0x0116 ),
            new ConcreteDevice( 0x1B3D, 0x0117 ),
            new ConcreteDevice( 0x1B3D, 0x0118 ),
            new ConcreteDevice( 0x1B3D, 0x0119 ),
            new ConcreteDevice( 0x1B3D, 0x011A ),
            new ConcreteDevice( 0x1B3D, 0x011B ),
            new ConcreteDevice( 0x1B3D, 0x011C ),
            new ConcreteDevice( 0x1B3D, 0x011D ),
            new ConcreteDevice( 0x1B3D, 0x011E ),
            new ConcreteDevice( 0x1B3D, 0x011F ),
            new ConcreteDevice( 0x1B3D, 0x0120 ),
            new ConcreteDevice( 0x1B3D, 0x0121 ),
            new ConcreteDevice( 0x1B3D, 0x0122 ),
            new ConcreteDevice( 0x1B3D, 0x0123 ),
            new ConcreteDevice( 0x1B3D, 0x0124 ),
            new ConcreteDevice( 0x1B3D, 0x0125 ),
            new ConcreteDevice( 0x1B3D, 0x0126 ),
            new ConcreteDevice( 0x1B3D, 0x0127 ),
            new ConcreteDevice( 0x1B3D, 0x0128 ),
            new ConcreteDevice( 0x1B3D, 0x0129 ),
            new ConcreteDevice( 0x1B3D, 0x012A ),
            new ConcreteDevice( 0x1B3D, 0x012B ),
            new ConcreteDevice( 0x1B3D, 0x012C ),
            new ConcreteDevice( 0x1B3D, 0x012E ),
            new ConcreteDevice( 0x1B3D, 0x012F ),
            new ConcreteDevice( 0x1B3D, 0x0130 ),
            new ConcreteDevice( 0x1B91, 0x0064 ),
            new ConcreteDevice( 0x1BC9, 0x6001 ),
            new ConcreteDevice( 0x1C0C, 0x0102 ),
            new ConcreteDevice( 0x1CF1, 0x0001 ),
            new ConcreteDevice( 0x1CF1, 0x0041 ),
            new ConcreteDevice( 0x0483, 0x3746 ),
            new ConcreteDevice( 0x0483, 0x3747 ),
            new ConcreteDevice( 0x5050, 0x0100 ),
            new ConcreteDevice( 0x5050, 0x0101 ),
            new ConcreteDevice( 0x5050, 0x0102 ),
            new ConcreteDevice( 0x5050, 0x0103 ),
            new ConcreteDevice( 0x5050, 0x0104 ),
            new ConcreteDevice( 0x5050, 0x0105 ),
            new ConcreteDevice( 0x5050, 0x0106 ),
            new ConcreteDevice( 0x5050, 0x0107 ),
            new ConcreteDevice( 0x5050, 0x0300 ),
            new ConcreteDevice( 0x5050, 0x0301 ),
            new ConcreteDevice( 0x5050, 0x0400 ),
            new ConcreteDevice( 0x5050, 0x0500 ),
            new ConcreteDevice( 0x5050, 0x0700 ),
            new ConcreteDevice( 0x5050, 0x0800 ),
            new ConcreteDevice( 0x5050, 0x0900 ),
            new ConcreteDevice( 0x5050, 0x0A00 ),
            new ConcreteDevice( 0x5050, 0x0B00 ),
            new ConcreteDevice( 0x5050, 0x0C00 ),
            new ConcreteDevice( 0x5050, 0x0D00 ),
            new ConcreteDevice( 0x5050, 0x0E00 ),
            new ConcreteDevice( 0x5050, 0x0F00 ),
            new ConcreteDevice( 0x5050, 0x1000 ),
            new ConcreteDevice( 0x5050, 0x8000 ),
            new ConcreteDevice( 0x5050, 0x8001 ),
            new ConcreteDevice( 0x5050, 0x8002 ),
            new ConcreteDevice( 0x5050, 0x8003 ),
            new ConcreteDevice( 0x5050, 0x8004 ),
            new ConcreteDevice( 0x5050, 0x8005 ),
            new ConcreteDevice( 0x9E88, 0x9E8F ),
            new ConcreteDevice( 0xDEEE, 0x0300 ),
            new ConcreteDevice( 0xDEEE, 0x02FF ),
            new ConcreteDevice( 0xDEEE, 0x0302 ),
            new ConcreteDevice( 0xDEEE, 0x0303 ),
            new ConcreteDevice( 0x0403, 0x9378 ),
            new ConcreteDevice( 0x0403, 0x0379 ),
            new ConcreteDevice( 0x0403, 0x937A ),
            new ConcreteDevice( 0x0403, 0x937C ),
            new ConcreteDevice( 0x0403, 0x9868 ),
            new ConcreteDevice( 0x0403, 0xBCA0 ),
            new ConcreteDevice( 0x0403, 0xBCA1 ),
            new ConcreteDevice( 0x0403, 0xBCA2 ),
            new ConcreteDevice( 0x0403, 0xBCA4 ),
            new ConcreteDevice( 0x0403, 0xE729 ),
            new ConcreteDevice( 0x0403, 0xD578 ),
            new ConcreteDevice( 0x0403, 0xFF18 ),
            new ConcreteDevice( 0x0403, 0xFF1C ),
            new ConcreteDevice( 0x0403, 0xFF1D ),
            new ConcreteDevice( 0x0403, 0x20B7 ),
            new ConcreteDevice( 0x0403, 0x0713 ),
            new ConcreteDevice( 0x0403, 0xF608 ),
            new ConcreteDevice( 0x0403, 0xF60B ),
            new ConcreteDevice( 0x0403, 0xF7C0 ),
            new ConcreteDevice( 0x0403, 0x8A28 ),
            new ConcreteDevice( 0x0403, 0xA951 ),
            new ConcreteDevice( 0x0403, 0x8E08 ),
            new ConcreteDevice( 0x0403, 0x0011 ),
            new ConcreteDevice( 0x0403, 0x87D0 ),
            new ConcreteDevice( 0x05D1, 0x1001 ),
            new ConcreteDevice( 0x05D1, 0x1002 ),
            new ConcreteDevice( 0x05D1, 0x1003 ),
            new ConcreteDevice( 0x05D1, 0x1004 ),
            new ConcreteDevice( 0x05D1, 0x1011 ),
            new ConcreteDevice( 0x05D1, 0x1013 ),
            new ConcreteDevice( 0x05D1, 0x2001 ),
            new ConcreteDevice( 0x05D1, 0x2002 ),
            new ConcreteDevice( 0x05D1, 0x2003 ),
            new ConcreteDevice( 0x05D1, 0x2011 ),
            new ConcreteDevice( 0x05D1, 0x2012 ),
            new ConcreteDevice( 0x05D1, 0x2021 ),
            new ConcreteDevice( 0x05D1, 0x2022 ),
            new ConcreteDevice( 0x05D1, 0x2023 ),
            new ConcreteDevice( 0x05D1, 0x2024 ),
            new ConcreteDevice( 0x05D1, 0x3011 ),
            new ConcreteDevice( 0x05D1, 0x3012 ),
            new ConcreteDevice( 0x05D1, 0x5001 ),
            new ConcreteDevice( 0x05D1, 0x6001 ),
            new ConcreteDevice( 0x05D1, 0x7001 ),
            new ConcreteDevice( 0x05D1, 0x8001 ),
            new ConcreteDevice( 0x05D1, 0x8002 ),
            new ConcreteDevice( 0x05D1, 0x8003 ),
            new ConcreteDevice( 0x05D1, 0x8004 ),
            new ConcreteDevice( 0x05D1, 0x9001 ),
            new ConcreteDevice( 0x05D1, 0x9002 ),
            new ConcreteDevice( 0x05D1, 0x9003 ),
            new ConcreteDevice( 0x05D1, 0x9004 ),
            new ConcreteDevice( 0x05D1, 0x9005 ),
            new ConcreteDevice( 0x05D1, 0x9006 ),
            new ConcreteDevice( 0x05D1, 0x9007 ),
            new ConcreteDevice( 0x05D1, 0x9008 ),
        };

        /// <summary>
        /// Returns true only when the device's vendor and product IDs both equal those of some
        /// table entry, and false otherwise. It also returns false when the device's vendor appears
        /// in the table but only with different product IDs. This is a linear scan with no index,
        /// so the cost grows with the table's several hundred entries, and a miss always walks the
        /// whole array. A null usbDevice throws NullReferenceException on the first property read,
        /// before the loop starts. The method opens nothing and reads only the two ID properties of
        /// the device.
        /// </summary>
        public static bool IsDeviceSupported(UsbDevice usbDevice)
        {
            // Both IDs are read once into locals, so each loop pass compares plain ints instead of
            // reading the device's properties again for every one of several hundred entries.
            int vendorId = usbDevice.VendorId;
            // Worked case: a device reporting vendor 0x0403 and product 0x6001 matches the very
            // first entry and returns true on the first pass. Vendor 0x0403 with product 0x6003
            // matches no entry, so every entry is checked and the method returns false.
            int productId = usbDevice.ProductId;

            // Walks the array from the first entry to the last; the first matching entry ends the
            // search, so entries after it are never examined.
            for (int i = 0; i < FtdiDevices.Length; i++)
            {
                // Both comparisons must hold. Because && short-circuits, the product ID is
                // compared only for entries whose vendor ID already equals the device's. Comparing
                // the product ID alone would accept the wrong devices, because the same product
                // number recurs under different vendors in the table.
                if (FtdiDevices[i].VendorId == vendorId &&
                    FtdiDevices[i].ProductId == productId)
                {

                    // Exits early on the first hit, so later entries, including a repeat of the
                    // same pair, cannot change the answer.
                    return true;
                }

            }



            // Reached only after every entry has failed to match. This is the result for any
            // vendor and product pair absent from the table, so an unknown device is reported as
            // unsupported by value rather than by raising an error.
            return false;
        }
    }

    /// <summary>
    /// Contract for one USB serial port: open it, set its line settings through the properties,
    /// send bytes with Write, take in bytes through OnUsbDataReceived, clear its buffers and close
    /// it. The interface fixes only signatures. Each implementation decides whether settings may
    /// change while the port is open, what each bool result signals, and in what order the calls
    /// must come.
    /// </summary>
    public interface IUsbSerialDevice
    {

        /// <summary>
        /// Open reports its outcome as a bool, so a caller learns of the result by checking the
        /// return value; IsOpen gives a separate way to query the state later.
        /// </summary>
        bool Open();
        /// <summary>
        /// A method rather than a property, so an implementation is free to work out the state on
        /// each call. Callers can use it to guard Write and ClearBuffers.
        /// </summary>
        bool IsOpen();
        /// <summary>
        /// Returns a bool like Open, and a caller can confirm the resulting state afterwards with
        /// IsOpen.
        /// </summary>
        bool Close();
        /// <summary>
        /// Sends count bytes taken from buffer starting at index offset, so a caller can send part
        /// of a larger array without copying it out first. Offset plus count is expected to stay
        /// within buffer.Length. The method returns void, so nothing about the write is reported
        /// through a return value.
        /// </summary>
        void Write(byte[] buffer, int offset, int count);
        /// <summary>
        /// Takes data in the same buffer, offset and count shape as Write, but for the inbound
        /// direction. It mirrors IUsbSerialDeviceListener.OnInEndpointDataReceived, which has the
        /// same three-part signature for passing received bytes on to a listener.
        /// </summary>
        void OnUsbDataReceived(byte[] buffer, int offset, int count);
        /// <summary>
        /// Each line setting is a read-write property, so a caller can read back the value
        /// currently set as well as assign a new one.
        /// </summary>
        AvBaudRate BaudRate { get; set; }
        /// <summary>
        /// Unlike the other line settings, DataBits is a plain int, so its type places no limit on
        /// the value; any range check belongs to the implementation.
        /// </summary>
        int DataBits { get; set; }
        AvStopBits StopBits { get; set; }
        AvParity Parity { get; set; }
        AvHandShake Handshake { get; set; }
        /// <summary>
        /// Both timeouts are plain ints whose names mark them as milliseconds. The interface gives
        /// no meaning to zero or negative values, so each implementation decides how those are
        /// treated.
        /// </summary>
        int ReadTimeoutMs { get; set; }
        int WriteTimeoutMs { get; set; }
        /// <summary>
        /// Takes no arguments and returns nothing. The contract does not say which direction's
        /// buffers are cleared or whether the port must be open first; that is left to the
        /// implementation.
        /// </summary>
        void ClearBuffers();
    }

    /// <summary>
    /// Callbacks a port can invoke to push received data, modem-line changes and error conditions
    /// out to the app. Every method returns void, so a listener cannot refuse an event or report a
    /// result back through the call.
    /// </summary>
    public interface IUsbSerialDeviceListener
    {
        /// <summary>
        /// Only the slice from offset for length bytes is new data, not the whole array. The
        /// interface does not say whether the caller reuses the buffer afterwards, so a listener
        /// that keeps the bytes beyond the call should copy that slice.
        /// </summary>
        void OnInEndpointDataReceived(byte[] buffer, int offset, int length);
        /// <summary>
        /// Carries the new state as a bool, so the listener learns the line's level after the
        /// change, not merely that something changed.
        /// </summary>
        void OnCtsChanged(bool ctsState);
        /// <summary>
        /// Follows the same pattern as OnCtsChanged, passing the new level of the DSR line as a
        /// bool.
        /// </summary>
        void OnDsrChanged(bool dsrState);
        /// <summary>
        /// Takes no arguments, so it reports only that a parity error occurred, not which bytes
        /// were affected or how many times it happened.
        /// </summary>
        void OnParityError();
        void OnFramingError();
        void OnOverrunError();
        /// <summary>
        /// Like the error callbacks before it, this one carries no data; a listener that needs
        /// counts or timing must keep them itself.
        /// </summary>
        void OnBreakInterrupt();
    }
}
