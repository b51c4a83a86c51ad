// Stand-in for WindowsInput.VirtualKeyCode of the InputSimulator package, which the package feed
// does not serve: the keys the keyboard hook names, with their Windows virtual-key values.
namespace WindowsInput
{
    public enum VirtualKeyCode
    {
        TAB = 0x09,
        ESCAPE = 0x1B,
        LEFT = 0x25,
        DOWN = 0x28,
        DELETE = 0x2E,
        LWIN = 0x5B,
        F4 = 0x73,
        LSHIFT = 0xA0,
        LCONTROL = 0xA2,
        LMENU = 0xA4
    }
}
