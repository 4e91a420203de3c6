/*
 * Models a SECS-II item as a format plus an untyped value, and maps each numeric format to the
 * .NET element type its array holds. ItemDecoder and ItemUtil both use that map to size and build
 * arrays. ToString gives the text that other code relies on, for example when matching ids by
 * their string form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SecsGem.Core.EnumData;

namespace SecsGem.Core.ItemModel
{
    /// <summary>
    /// SECS-II item: Value is a List of Item for L, a string for A, else an array of the format's element type
    /// </summary>
    public class Item
    {
        /// <summary>
        /// L and A have no entry, so ElementType throws KeyNotFoundException for them. B and U1
        /// both map to byte.
        /// </summary>
        private static readonly Dictionary<ItemType, Type> _elementTypes = new Dictionary<ItemType, Type>
        {
            { ItemType.B, typeof(byte) }, { ItemType.BOOL, typeof(bool) },
            { ItemType.I8, typeof(long) }, { ItemType.I1, typeof(sbyte) }, { ItemType.I2, typeof(short) }, { ItemType.I4, typeof(int) },
            { ItemType.F8, typeof(double) }, { ItemType.F4, typeof(float) },
            { ItemType.U8, typeof(ulong) }, { ItemType.U1, typeof(byte) }, { ItemType.U2, typeof(ushort) }, { ItemType.U4, typeof(uint) }
        };

        public Item(ItemType type, object value)
        {
            Type = type;
            Value = value;
        }

        public ItemType Type { get; }

        public object Value { get; }

        /// <summary>
        /// null for every format except L.
        /// </summary>
        public List<Item> Items => Value as List<Item>;

        public static Item L(params Item[] items) => new Item(ItemType.L, items.ToList());

        public static Type ElementType(ItemType type) => _elementTypes[type];

        public override string ToString()
        {
            if (Value is Array array)
            {
                // Elements are joined by spaces in invariant culture: U2 {1, 2} gives "1 2" and F4
                // 1.5 gives "1.5", so a one-element item prints as its bare number.
                return string.Join(" ", array.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
            }
            return Type == ItemType.L ? $"L[{Items.Count}]" : (string)Value;
        }
    }
}
