/*
 * Applies the technician's input packets, as Viewer builds them, to the customer's desktop through
 * user32's SendInput: 1 move (x, y as 0–65535 over the primary screen), 2 button (0 left, 1 right,
 * 2 middle; 0 down, 1 up), 3 wheel (signed delta), 4 key (virtual-key code; 0 down, 1 up) and
 * 5 release. Keys and buttons held down are remembered so that ReleaseAll can let them go.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Prirofen.Support
{
    public static class DesktopInput
    {
        private static readonly HashSet<int> keys = new HashSet<int>(), buttons = new HashSet<int>();
        private static readonly uint[] down = { 0x0002, 0x0008, 0x0020 }, up = { 0x0004, 0x0010, 0x0040 };

        [StructLayout(LayoutKind.Sequential)] private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Sequential)] private struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public IntPtr Extra; }
        [StructLayout(LayoutKind.Explicit)] private struct Union { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
        [StructLayout(LayoutKind.Sequential)] private struct Input { public uint Type; public Union Data; }
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);

        /// <summary>
        /// Throws InvalidDataException for a packet of an unknown type or the wrong length.
        /// </summary>
        public static void Apply(byte[] p)
        {
            if (p.Length == 5 && p[0] == 1) Send(Mouse(BitConverter.ToUInt16(p, 1), BitConverter.ToUInt16(p, 3), 0, 0x8001));
            else if (p.Length == 3 && p[0] == 2 && p[1] < 3 && p[2] < 2)
            {
                if (p[2] == 0) buttons.Add(p[1]); else buttons.Remove(p[1]);
                Send(Mouse(0, 0, 0, p[2] == 0 ? down[p[1]] : up[p[1]]));
            }
            else if (p.Length == 3 && p[0] == 3) Send(Mouse(0, 0, (uint)BitConverter.ToInt16(p, 1), 0x0800));
            else if (p.Length == 4 && p[0] == 4 && p[3] < 2)
            {
                int key = BitConverter.ToUInt16(p, 1);
                if (p[3] == 0) keys.Add(key); else keys.Remove(key);
                Send(Key(key, p[3] == 0 ? 0u : 0x0002));
            }
            else if (p.Length == 1 && p[0] == 5) ReleaseAll();
            else throw new InvalidDataException("Comando de entrada inválido.");
        }
        /// <summary>
        /// Lets go every key and button still down, in one SendInput call; nothing held, no call.
        /// </summary>
        public static void ReleaseAll()
        {
            List<Input> inputs = new List<Input>();
            foreach (int key in keys) inputs.Add(Key(key, 0x0002));
            foreach (int button in buttons) inputs.Add(Mouse(0, 0, 0, up[button]));
            keys.Clear(); buttons.Clear();
            if (inputs.Count > 0) Send(inputs.ToArray());
        }
        private static Input Mouse(int x, int y, uint data, uint flags) { return new Input { Type = 0, Data = new Union { Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } } }; }
        private static Input Key(int key, uint flags) { return new Input { Type = 1, Data = new Union { Keyboard = new KeyboardInput { Key = (ushort)key, Flags = flags } } }; }
        private static void Send(params Input[] inputs) { SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))); }
    }
}
