using System;

namespace WelveRex
{
    /// <summary>
    /// Input actions as a bit set: several actions can be held at once and masks combine them.
    /// </summary>
    [Flags]
    public enum THInputActions : ulong
    {
        NONE = 0ul,
        Up = 1ul << 0,
        Down = 1ul << 1,
        Left = 1ul << 2,
        Right = 1ul << 3,
        Jump = 1ul << 4,
        // Item1..Item5 must be five consecutive bits from bit 5 (THInput.GetItemIndexFromAction).
        Item1 = 1ul << 5,
        Item2 = 1ul << 6,
        Item3 = 1ul << 7,
        Item4 = 1ul << 8,
        Item5 = 1ul << 9,
        OK = 1ul << 10,
        Cancel = 1ul << 11,
        Back = 1ul << 12,
        Menu = 1ul << 13,
        Map = 1ul << 14,
        LockPosition = 1ul << 15,
        ItemSelect = 1ul << 16,
        UseSelected = 1ul << 17,
        InventoryLeft = 1ul << 18,
        InventoryRight = 1ul << 19,
        MapLeft = 1ul << 20,
        MapRight = 1ul << 21,
        Zoom = 1ul << 22,
        AimUp = 1ul << 23,
        AimDown = 1ul << 24,
        AimLeft = 1ul << 25,
        AimRight = 1ul << 26,
        ToggleFullScreen = 1ul << 27,
        // The quick-select actions must be consecutive bits (THHero and THInventoryWindow shift through them).
        ItemQuickSelect1 = 1ul << 28,
        ItemQuickSelect2 = 1ul << 29,
        ItemQuickSelect3 = 1ul << 30,
        ItemQuickSelect4 = 1ul << 31,
        ItemQuickSelect5 = 1ul << 32,
        ItemQuickSelect6 = 1ul << 33,
        ItemQuickSelect7 = 1ul << 34,
        ItemQuickSelect8 = 1ul << 35,
        ItemQuickSelect9 = 1ul << 36,
        ItemQuickSelect10 = 1ul << 37,
        AnyItem = Item1 | Item2 | Item3 | Item4 | Item5,
    }
}
