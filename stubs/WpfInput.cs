// Stand-in for the parts of WPF's System.Windows.Input (WindowsBase and PresentationCore) that
// src/Models and the tests name, so that the tests compile the models on Linux, where WPF can't
// load. Only tests/MacroRecorder.Tests compiles this file; the program uses the real WPF types.
// The enum values and virtual-key codes are WPF's and Windows' own.
namespace System.Windows.Input
{
    public enum Key
    {
        A = 44
    }

    public enum MouseButton
    {
        Left = 0,
        Middle = 1,
        Right = 2
    }

    public static class KeyInterop
    {
        private const int VK_A = 0x41;

        public static Key KeyFromVirtualKey(int virtualKey) => virtualKey == VK_A ? Key.A : 0;

        public static int VirtualKeyFromKey(Key key) => key == Key.A ? VK_A : 0;
    }
}
