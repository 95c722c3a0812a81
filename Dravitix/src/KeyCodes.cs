/*
 * Turns key names into Linux evdev key codes using one dictionary that Build fills once, when the
 * class is first used. Evdev only looks names up in it.
 */
namespace Dravitix;

/// <summary>키 이름을 리눅스 evdev 키 코드로 바꾼다.</summary>
public static class KeyCodes
{
    /// <summary>QWERTY 배열을 가정한다.</summary>
    private static readonly Dictionary<string, int> Table = Build();

    /// <summary>
    /// The lookup is exact and case-sensitive, so a name spelled differently from the table, such
    /// as "escape", gives null.
    /// </summary>
    public static int? Evdev(string keyName) => Table.TryGetValue(keyName, out var c) ? c : null;

    private static Dictionary<string, int> Build()
    {
        var table = new Dictionary<string, int>
        {
            ["Escape"] = 1,
            ["OemMinus"] = 12, ["OemPlus"] = 13,
            ["Back"] = 14, ["Tab"] = 15,
            ["OemOpenBrackets"] = 26, ["Oem4"] = 26, ["OemCloseBrackets"] = 27, ["Oem6"] = 27,
            ["Return"] = 28, ["Enter"] = 28,
            ["LeftCtrl"] = 29,
            ["OemSemicolon"] = 39, ["Oem1"] = 39, ["OemQuotes"] = 40, ["Oem7"] = 40,
            ["OemTilde"] = 41, ["Oem3"] = 41,
            ["LeftShift"] = 42,
            ["OemBackslash"] = 86, ["Oem102"] = 86, ["OemPipe"] = 43, ["Oem5"] = 43,
            ["OemComma"] = 51, ["OemPeriod"] = 52, ["OemQuestion"] = 53, ["Oem2"] = 53,
            ["RightShift"] = 54,
            ["Multiply"] = 55,
            ["LeftAlt"] = 56,
            ["Space"] = 57, ["CapsLock"] = 58, ["Capital"] = 58,
            ["NumLock"] = 69, ["Scroll"] = 70,
            ["Subtract"] = 74, ["Add"] = 78, ["Decimal"] = 83,
            ["RightCtrl"] = 97, ["Divide"] = 98, ["RightAlt"] = 100,
            ["Home"] = 102, ["Up"] = 103,
            ["PageUp"] = 104, ["Prior"] = 104,
            ["Left"] = 105, ["Right"] = 106, ["End"] = 107, ["Down"] = 108,
            ["PageDown"] = 109, ["Next"] = 109,
            ["Insert"] = 110, ["Delete"] = 111,
            ["LWin"] = 125, ["RWin"] = 126, ["Apps"] = 127,
            ["HangulMode"] = 122, ["KanaMode"] = 122, ["HanjaMode"] = 123, ["KanjiMode"] = 123,
        };

        // Gives each letter of a row the next code after first. For example, Row("ASDFGHJKL", 30)
        // yields A=30, S=31 and so on up to L=38. The indexer overwrites a repeated key rather
        // than throwing.
        void Row(string letters, int first)
        {
            for (var i = 0; i < letters.Length; i++)
            {
                table[letters[i].ToString()] = first + i;
            }
        }

        Row("QWERTYUIOP", 16);
        Row("ASDFGHJKL", 30);
        Row("ZXCVBNM", 44);

        // D1 to D9 get codes 2 to 10, and D0 comes after them at 11, not before D1.
        for (var i = 1; i <= 9; i++)
        {
            table[$"D{i}"] = 1 + i;
        }

        table["D0"] = 11;

        // F1 to F10 get codes 59 to 68. F11 and F12 are set separately because their codes fall
        // outside that run.
        for (var i = 1; i <= 10; i++)
        {
            table[$"F{i}"] = 58 + i;
        }

        table["F11"] = 87;
        table["F12"] = 88;

        // NumPad0~9 → evdev 키패드 코드.
        int[] numpad = { 82, 79, 80, 81, 75, 76, 77, 71, 72, 73 };
        // The array index is the digit, so NumPad3 takes numpad[3].
        for (var i = 0; i < numpad.Length; i++)
        {
            table[$"NumPad{i}"] = numpad[i];
        }

        return table;
    }
}
