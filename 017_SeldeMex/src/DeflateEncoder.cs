/*
 * Sets up static Huffman-coding tables and the helpers an encoder needs. The helpers map length
 * and distance values to a symbol code plus extra bits, derive length-limited code lengths from
 * frequencies, give those lengths sequential codes, build bit-by-bit lookup trees, and run-length
 * encode arrays of code lengths. The static constructor fills every table from DataAccess.ReadInt
 * values and builds Tables last, so all fields are set before any method runs. ComputeCodeLengths
 * and LimitCodeLengths hand off to the nested HuffmanBuilder. CreateSymbols turns the resulting
 * lengths into codes through AssignCodes, and BuildTree turns a symbol array into a tree.
 */
using System;

internal sealed class DeflateEncoder
{
    /// <summary>
    /// Fixed code and length per literal/length symbol, set by the range loops in the static
    /// constructor. Entries those loops skip keep Length 0, so BuildTree leaves them out, and
    /// WeightedSum prices them at zero bits.
    /// </summary>
    internal static CodeSymbol[] LiteralItems;
    internal static CodeSymbol[] DistanceItems;
    /// <summary>
    /// Trees built from LiteralItems (First) and DistanceItems (Second) once both are filled.
    /// </summary>
    internal static NodePair Tables;
    /// <summary>
    /// Every entry is assigned from a ReadInt pair in the static constructor; no method here reads
    /// it.
    /// </summary>
    internal static readonly int[] CodeLengthOrder;
    /// <summary>
    /// DecodeLength binary-searches this array, so its entries must be in ascending order for the
    /// lookup to find the right base.
    /// </summary>
    internal static readonly int[] LengthBases;
    internal static readonly int[] LengthExtraBits;
    internal static readonly int[] DistanceBases;
    internal static readonly int[] DistanceExtraBits;

    static DeflateEncoder()
    {
        // Both sizes come from ReadInt, and the loops further down write up to bounds from other
        // ReadInt keys, so those bounds must stay inside these sizes.
        LiteralItems = new CodeSymbol[DataAccess.ReadInt(1407)];
        DistanceItems = new CodeSymbol[DataAccess.ReadInt(1408)];

        CodeLengthOrder = new int[DataAccess.ReadInt(1395)];
        CodeLengthOrder[0] = DataAccess.ReadInt(1396);
        CodeLengthOrder[1] = DataAccess.ReadInt(1394);
        CodeLengthOrder[DataAccess.ReadInt(2)] = DataAccess.ReadInt(1398);
        CodeLengthOrder[DataAccess.ReadInt(4)] = DataAccess.ReadInt(11);
        CodeLengthOrder[DataAccess.ReadInt(6)] = DataAccess.ReadInt(8);
        CodeLengthOrder[DataAccess.ReadInt(9)] = DataAccess.ReadInt(13);
        CodeLengthOrder[DataAccess.ReadInt(8)] = DataAccess.ReadInt(9);
        CodeLengthOrder[DataAccess.ReadInt(11)] = DataAccess.ReadInt(62);
        CodeLengthOrder[DataAccess.ReadInt(13)] = DataAccess.ReadInt(6);
        CodeLengthOrder[DataAccess.ReadInt(62)] = DataAccess.ReadInt(95);
        CodeLengthOrder[DataAccess.ReadInt(95)] = DataAccess.ReadInt(4);
        CodeLengthOrder[DataAccess.ReadInt(92)] = DataAccess.ReadInt(92);
        CodeLengthOrder[DataAccess.ReadInt(150)] = DataAccess.ReadInt(3);
        CodeLengthOrder[DataAccess.ReadInt(156)] = DataAccess.ReadInt(150);
        CodeLengthOrder[DataAccess.ReadInt(1397)] = DataAccess.ReadInt(2);
        CodeLengthOrder[DataAccess.ReadInt(1396)] = DataAccess.ReadInt(156);
        CodeLengthOrder[DataAccess.ReadInt(1394)] = 1;
        CodeLengthOrder[DataAccess.ReadInt(1398)] = DataAccess.ReadInt(1397);

        LengthBases = new int[DataAccess.ReadInt(1409)];
        LengthBases[0] = DataAccess.ReadInt(3);
        LengthBases[1] = DataAccess.ReadInt(4);
        LengthBases[DataAccess.ReadInt(2)] = DataAccess.ReadInt(6);
        LengthBases[DataAccess.ReadInt(3)] = DataAccess.ReadInt(9);
        LengthBases[DataAccess.ReadInt(4)] = DataAccess.ReadInt(8);
        LengthBases[DataAccess.ReadInt(6)] = DataAccess.ReadInt(11);
        LengthBases[DataAccess.ReadInt(9)] = DataAccess.ReadInt(13);
        LengthBases[DataAccess.ReadInt(8)] = DataAccess.ReadInt(62);
        LengthBases[DataAccess.ReadInt(11)] = DataAccess.ReadInt(95);
        LengthBases[DataAccess.ReadInt(13)] = DataAccess.ReadInt(150);
        LengthBases[DataAccess.ReadInt(62)] = DataAccess.ReadInt(1397);
        LengthBases[DataAccess.ReadInt(95)] = DataAccess.ReadInt(1394);
        LengthBases[DataAccess.ReadInt(92)] = DataAccess.ReadInt(1395);
        LengthBases[DataAccess.ReadInt(150)] = DataAccess.ReadInt(1399);
        LengthBases[DataAccess.ReadInt(156)] = DataAccess.ReadInt(1414);
        LengthBases[DataAccess.ReadInt(1397)] = DataAccess.ReadInt(1420);
        LengthBases[DataAccess.ReadInt(1396)] = DataAccess.ReadInt(1421);
        LengthBases[DataAccess.ReadInt(1394)] = DataAccess.ReadInt(1422);
        LengthBases[DataAccess.ReadInt(1398)] = DataAccess.ReadInt(1423);
        LengthBases[DataAccess.ReadInt(1395)] = DataAccess.ReadInt(1418);
        LengthBases[DataAccess.ReadInt(1391)] = DataAccess.ReadInt(1419);
        LengthBases[DataAccess.ReadInt(1400)] = DataAccess.ReadInt(1385);
        LengthBases[DataAccess.ReadInt(1401)] = DataAccess.ReadInt(1404);
        LengthBases[DataAccess.ReadInt(1399)] = DataAccess.ReadInt(1405);
        LengthBases[DataAccess.ReadInt(1011)] = DataAccess.ReadInt(1406);
        LengthBases[DataAccess.ReadInt(1410)] = DataAccess.ReadInt(1411);
        LengthBases[DataAccess.ReadInt(1412)] = DataAccess.ReadInt(1413);
        LengthBases[DataAccess.ReadInt(1414)] = DataAccess.ReadInt(1415);
        LengthBases[DataAccess.ReadInt(1416)] = DataAccess.ReadInt(1417);

        LengthExtraBits = new int[DataAccess.ReadInt(1409)];
        // Indices below the start stay 0. From the start on, the counter rises only when i is a
        // multiple of the step, so each block of step-many indices shares one value. If the start
        // is not a multiple of the step, entries before the next multiple keep the current count
        // of 0.
        int lengthExtra = 0;
        for (int i = DataAccess.ReadInt(11); i < DataAccess.ReadInt(1416); i++)
        {
            if (i % DataAccess.ReadInt(4) == 0)
                lengthExtra++;
            LengthExtraBits[i] = lengthExtra;
        }

        DistanceBases = new int[DataAccess.ReadInt(1424)];
        DistanceBases[0] = 1;
        DistanceBases[1] = DataAccess.ReadInt(2);
        DistanceBases[DataAccess.ReadInt(2)] = DataAccess.ReadInt(3);
        DistanceBases[DataAccess.ReadInt(3)] = DataAccess.ReadInt(4);
        DistanceBases[DataAccess.ReadInt(4)] = DataAccess.ReadInt(6);
        DistanceBases[DataAccess.ReadInt(6)] = DataAccess.ReadInt(8);
        DistanceBases[DataAccess.ReadInt(9)] = DataAccess.ReadInt(13);
        DistanceBases[DataAccess.ReadInt(8)] = DataAccess.ReadInt(150);
        DistanceBases[DataAccess.ReadInt(11)] = DataAccess.ReadInt(1394);
        DistanceBases[DataAccess.ReadInt(13)] = DataAccess.ReadInt(1410);
        DistanceBases[DataAccess.ReadInt(62)] = DataAccess.ReadInt(1443);
        DistanceBases[DataAccess.ReadInt(95)] = DataAccess.ReadInt(1382);
        DistanceBases[DataAccess.ReadInt(92)] = DataAccess.ReadInt(1381);
        DistanceBases[DataAccess.ReadInt(150)] = DataAccess.ReadInt(1317);
        DistanceBases[DataAccess.ReadInt(156)] = DataAccess.ReadInt(1439);
        DistanceBases[DataAccess.ReadInt(1397)] = DataAccess.ReadInt(1440);
        DistanceBases[DataAccess.ReadInt(1396)] = DataAccess.ReadInt(1432);
        DistanceBases[DataAccess.ReadInt(1394)] = DataAccess.ReadInt(1433);
        DistanceBases[DataAccess.ReadInt(1398)] = DataAccess.ReadInt(1426);
        DistanceBases[DataAccess.ReadInt(1395)] = DataAccess.ReadInt(1427);
        DistanceBases[DataAccess.ReadInt(1391)] = DataAccess.ReadInt(1441);
        DistanceBases[DataAccess.ReadInt(1400)] = DataAccess.ReadInt(1442);
        DistanceBases[DataAccess.ReadInt(1401)] = DataAccess.ReadInt(1434);
        DistanceBases[DataAccess.ReadInt(1399)] = DataAccess.ReadInt(1435);
        DistanceBases[DataAccess.ReadInt(1011)] = DataAccess.ReadInt(1428);
        DistanceBases[DataAccess.ReadInt(1410)] = DataAccess.ReadInt(1429);
        DistanceBases[DataAccess.ReadInt(1412)] = DataAccess.ReadInt(1436);
        DistanceBases[DataAccess.ReadInt(1414)] = DataAccess.ReadInt(1437);
        DistanceBases[DataAccess.ReadInt(1416)] = DataAccess.ReadInt(1430);
        DistanceBases[DataAccess.ReadInt(1409)] = DataAccess.ReadInt(1431);

        // Built like LengthExtraBits, with its own start, step and end; indices below the start
        // keep 0.
        DistanceExtraBits = new int[DataAccess.ReadInt(1424)];
        int distanceExtra = 0;
        for (int i = DataAccess.ReadInt(4); i < DataAccess.ReadInt(1424); i++)
        {
            if (i % DataAccess.ReadInt(2) == 0)
                distanceExtra++;
            DistanceExtraBits[i] = distanceExtra;
        }

        // Four ranges of literal symbols, each given consecutive codes from its own starting
        // offset and a single shared length. Symbols outside every range keep Length 0.
        for (int i = 0; i <= DataAccess.ReadInt(1444); i++)
        {
            LiteralItems[i].Code = DataAccess.ReadInt(1386) + i;
            LiteralItems[i].Length = DataAccess.ReadInt(11);
        }
        for (int i = DataAccess.ReadInt(1445); i <= DataAccess.ReadInt(1447); i++)
        {
            LiteralItems[i].Code = DataAccess.ReadInt(1446) + i - DataAccess.ReadInt(1445);
            LiteralItems[i].Length = DataAccess.ReadInt(13);
        }
        for (int i = DataAccess.ReadInt(1448); i <= DataAccess.ReadInt(1449); i++)
        {
            LiteralItems[i].Code = i - DataAccess.ReadInt(1448);
            LiteralItems[i].Length = DataAccess.ReadInt(8);
        }
        for (int i = DataAccess.ReadInt(1450); i <= DataAccess.ReadInt(1452); i++)
        {
            LiteralItems[i].Code = DataAccess.ReadInt(1451) + i - DataAccess.ReadInt(1450);
            LiteralItems[i].Length = DataAccess.ReadInt(11);
        }
        // Distance symbols from 0 up to the bound all share one length, and each one's code equals
        // its index.
        for (int i = 0; i <= DataAccess.ReadInt(1420); i++)
        {
            DistanceItems[i].Code = i;
            DistanceItems[i].Length = DataAccess.ReadInt(6);
        }

        // Must run after every Code and Length above is set, because BuildTree reads both fields.
        Tables = BuildTables(LiteralItems, DistanceItems);
    }

    /// <summary>
    /// Sums values[i] * weights[i] over the length of values, so weights must be at least that
    /// long. An empty values array gives 0.
    /// </summary>
    internal static int DotProduct(int[] values, int[] weights)
    {
        int sum = 0;
        for (int i = 0; i < values.Length; i++)
            sum = sum + values[i] * weights[i];
        return sum;
    }

    /// <summary>
    /// Total code bits for the given symbol counts under the fixed LiteralItems and DistanceItems
    /// lengths; extra bits are not counted. Neither count array may be longer than its table.
    /// </summary>
    internal static int WeightedSum(int[] literalCounts, int[] distanceCounts)
    {
        int sum = 0;
        for (int i = 0; i < literalCounts.Length; i++)
            sum = sum + literalCounts[i] * LiteralItems[i].Length;
        for (int i = 0; i < distanceCounts.Length; i++)
            sum += distanceCounts[i] * DistanceItems[i].Length;
        return sum;
    }

    /// <summary>
    /// Copies lengths into new symbols and gives them codes in place. A length of 0 leaves that
    /// symbol without a code.
    /// </summary>
    internal static CodeSymbol[] CreateSymbols(int[] lengths)
    {
        CodeSymbol[] symbols = new CodeSymbol[lengths.Length];
        for (int i = 0; i < lengths.Length; i++)
            symbols[i].Length = lengths[i];
        AssignCodes(symbols);
        return symbols;
    }

    /// <summary>
    /// Orders codes by length first and symbol index second. For lengths {2,1,3,3}: counts are
    /// [0,1,1,2], and nextCode becomes [_,0,2,6]. Symbol 1 gets 0, symbol 0 gets 2 (binary 10), and
    /// symbols 2 and 3 get 6 (110) and 7 (111). The array must not be empty, since symbols[0] is
    /// read first.
    /// </summary>
    internal static void AssignCodes(CodeSymbol[] symbols)
    {
        int maxLength = symbols[0].Length;
        for (int i = 1; i < symbols.Length; i++)
        {
            if (maxLength < symbols[i].Length)
                maxLength = symbols[i].Length;
        }

        int[] lengthCounts = new int[maxLength + 1];
        for (int i = 0; i < symbols.Length; i++)
            lengthCounts[symbols[i].Length]++;

        int[] nextCode = new int[maxLength + 1];
        int code = 0;
        // Unused symbols were counted under length 0. Clearing that count keeps them from shifting
        // the first 1-bit code.
        lengthCounts[0] = 0;
        for (int bits = 1; bits <= maxLength; bits++)
        {
            // Each length's first code is one past the last code of the previous length, shifted
            // left by one to add a bit.
            code = (code + lengthCounts[bits - 1]) << 1;
            nextCode[bits] = code;
        }

        for (int i = 0; i < symbols.Length; i++)
        {
            int length = symbols[i].Length;
            // Symbols with length 0 keep their existing Code and use up no code value.
            if (length != 0)
            {
                symbols[i].Code = nextCode[length];
                nextCode[length]++;
            }
        }
    }

    internal static NodePair BuildTables(CodeSymbol[] literals, CodeSymbol[] distances)
    {
        return new NodePair { First = BuildTree(literals), Second = BuildTree(distances) };
    }

    /// <summary>
    /// Keeps only symbols with a nonzero length and stores each symbol's original index as a ushort
    /// in Code. That index becomes the leaf's Symbol, so indices above 65535 would wrap.
    /// </summary>
    internal static TreeNode BuildTree(CodeSymbol[] symbols)
    {
        SymbolCode[] items = new SymbolCode[symbols.Length];
        int count = 0;
        for (int i = 0; i < symbols.Length; i++)
        {
            if (symbols[i].Length > 0)
            {
                SymbolCode item = default(SymbolCode);
                item.Symbol = symbols[i];
                item.Code = (ushort)i;
                items[count++] = item;
            }
        }
        return BuildNode(items, count, 0, 0);
    }

    /// <summary>
    /// Recursively splits items on the next code bit, most significant first, at the given depth.
    /// prefix holds the bits chosen on the way down to this node.
    /// </summary>
    private static TreeNode BuildNode(SymbolCode[] items, int count, int prefix, int depth)
    {
        SymbolCode[] left = new SymbolCode[count];
        SymbolCode[] right = new SymbolCode[count];
        TreeNode node = new TreeNode();
        node.IsLeaf = false;
        int leftCount = 0;
        int rightCount = 0;

        for (int i = 0; i < count; i++)
        {
            SymbolCode item = items[i];
            // A symbol whose full code has been consumed at this depth ends here. For code 110 of
            // length 3, the path goes right, right, then left, and the symbol becomes a leaf at
            // depth 3 with prefix 6.
            if (item.Symbol.Length == depth && item.Symbol.Code == prefix)
            {
                node.IsLeaf = true;
                node.Symbol = item.Code;
            }
            else if (((item.Symbol.Code >> (item.Symbol.Length - depth - 1)) & 1) == 0)
            {
                left[leftCount++] = item;
            }
            else
            {
                right[rightCount++] = item;
            }
        }

        // Once a leaf is found, the other items that reached this node are dropped, and no
        // children are built.
        if (node.IsLeaf)
            return node;
        // A side with no items keeps a null child.
        if (leftCount > 0)
            node.Left = BuildNode(left, leftCount, prefix << 1, depth + 1);
        if (rightCount > 0)
            node.Right = BuildNode(right, rightCount, prefix << 1 | 1, depth + 1);
        return node;
    }

    /// <summary>
    /// Symbol codes are offset by ReadInt(1432) from table indices; subtracting the offset turns a
    /// code into its index.
    /// </summary>
    internal static void GetLengthCode(int code, out int baseLength, out int extraBits)
    {
        baseLength = LengthBases[code - DataAccess.ReadInt(1432)];
        extraBits = LengthExtraBits[code - DataAccess.ReadInt(1432)];
    }

    /// <summary>
    /// Returns the symbol code, the amount above its base, and how many extra bits that amount
    /// takes. For an inexact match, ~index is the insertion point, and one less is the largest base
    /// not above length. With bases {10,20,30}, length 25 gives ~2, so index 1, extraValue 5. A
    /// length below the first base gives index -1 and throws. If a base repeats, BinarySearch may
    /// return any matching position.
    /// </summary>
    internal static void DecodeLength(int length, out int code, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch(LengthBases, length);
        if (index < 0)
            index = ~index - 1;
        code = index + DataAccess.ReadInt(1432);
        extraValue = length - LengthBases[index];
        extraBits = LengthExtraBits[index];
    }

    /// <summary>
    /// Uses the same lookup as DecodeLength, but the code is the table index itself with no offset.
    /// A distance below DistanceBases[0] throws.
    /// </summary>
    internal static void DecodeDistance(int distance, out int code, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch(DistanceBases, distance);
        if (index < 0)
            index = ~index - 1;
        code = index;
        extraValue = distance - DistanceBases[index];
        extraBits = DistanceExtraBits[index];
    }

    /// <summary>
    /// The caller sets the maximum code length.
    /// </summary>
    internal static int[] LimitCodeLengths(int[] frequencies, int maxBits)
    {
        return HuffmanBuilder.BuildLengths(frequencies, maxBits);
    }

    /// <summary>
    /// Uses a fixed cap read from ReadInt(1397).
    /// </summary>
    internal static int[] ComputeCodeLengths(int[] frequencies)
    {
        return HuffmanBuilder.BuildLengths(frequencies, DataAccess.ReadInt(1397));
    }

    /// <summary>
    /// Three consecutive symbol codes, counted from ReadInt(1396), return their own bit counts;
    /// every other code returns 0.
    /// </summary>
    internal static int GetLengthBitCount(int code)
    {
        switch (code - DataAccess.ReadInt(1396))
        {
            case 0:
                return DataAccess.ReadInt(2);
            case 1:
                return DataAccess.ReadInt(3);
            case 2:
                return DataAccess.ReadInt(8);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Emits plain length values, or a marker followed by its count argument, both in one flat
    /// list. Zero runs are capped at ReadInt(1453). Runs shorter than ReadInt(3) are written as
    /// zeros: one, plus a second when the run reaches ReadInt(2). Longer runs choose one of two
    /// markers by size, each with its own subtracted bias.
    /// </summary>
    internal static int[] RunLengthEncode(int[] lengths, int offset, int count)
    {
        IntList output = new IntList();
        int position = 0;
        while (position < count)
        {
            if (lengths[offset + position] == 0)
            {
                int run = 0;
                do
                {
                    run++;
                }
                while (position + run < count
                    && run < DataAccess.ReadInt(1453)
                    && lengths[offset + position + run] == 0);

                if (run < DataAccess.ReadInt(3))
                {
                    if (run >= 1)
                        output.Add(0);
                    if (run >= DataAccess.ReadInt(2))
                        output.Add(0);
                }
                else if (run < DataAccess.ReadInt(95))
                {
                    output.Add(DataAccess.ReadInt(1394));
                    output.Add(run - DataAccess.ReadInt(3));
                }
                else
                {
                    output.Add(DataAccess.ReadInt(1398));
                    output.Add(run - DataAccess.ReadInt(95));
                }
                position += run;
            }
            else
            {
                // Moving position past the value first means repeat counts only the copies that
                // follow it.
                int value = lengths[offset + position++];
                output.Add(value);
                int repeat = 0;
                while (position + repeat < count
                    && repeat < DataAccess.ReadInt(9)
                    && lengths[offset + position + repeat] == value)
                {
                    repeat++;
                }

                // Short repeats are not consumed. The next loop passes emit them one by one, and
                // each of those can start its own repeat scan.
                if (repeat >= DataAccess.ReadInt(3))
                {
                    output.Add(DataAccess.ReadInt(1396));
                    output.Add(repeat - DataAccess.ReadInt(3));
                    position += repeat;
                }
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Turns symbol frequencies into code lengths no longer than maxBits. It sorts, runs
    /// package-merge, then maps the lengths back to the original symbol order.
    /// </summary>
    private sealed class HuffmanBuilder
    {
        internal static int[] BuildLengths(int[] frequencies, int maxBits)
        {
            int[] order = new int[frequencies.Length];
            int[] sorted = new int[frequencies.Length];
            for (int i = 0; i < order.Length; i++)
                order[i] = i;

            Array.Copy(frequencies, sorted, frequencies.Length);
            // Sorts copies of the frequencies in ascending order and moves the symbol indices with
            // them. Array.Sort is not stable, so symbols with equal frequency can come out in any
            // order.
            Array.Sort(sorted, order);

            int first = 0;
            // After the ascending sort, zero frequencies sit at the front; skipping them gives
            // those symbols length 0 in the result.
            while (first < sorted.Length && sorted[first] == 0)
                first++;

            int[] weights = new int[sorted.Length - first];
            Array.Copy(sorted, first, weights, 0, weights.Length);

            int[] lengths;
            if (weights.Length == 0)
                lengths = new int[0];
            else if (weights.Length == 1)
                lengths = new int[] { 1 };
            else
                lengths = PackageMerge(weights, maxBits);

            int[] result = new int[frequencies.Length];
            for (int i = 0; i < lengths.Length; i++)
                result[order[i + first]] = lengths[i];
            return result;
        }

        /// <summary>
        /// Row 0 holds the weights. Each higher row merges the weights with the sums of adjacent
        /// pairs from the row below. Walking back down from the top row, every weight found among
        /// the entries in use adds one to that symbol's length. For weights {1,1,2} and maxBits 2,
        /// row 1 is [1,1,2,2], and the final lengths are [2,2,1].
        /// </summary>
        private static int[] PackageMerge(int[] weights, int maxBits)
        {
            int count = weights.Length;
            int[][] rows = new int[maxBits][];
            rows[0] = weights;

            // With an odd count, the last element has no partner and is left out of every package.
            int[] packages = new int[weights.Length / DataAccess.ReadInt(2)];
            for (int i = 0; i < packages.Length; i++)
                packages[i] = weights[i * DataAccess.ReadInt(2)] + weights[i * DataAccess.ReadInt(2) + 1];

            for (int level = 1; level < maxBits; level++)
            {
                int[] merged = MergeSorted(packages, weights);
                rows[level] = merged;
                packages = new int[merged.Length / DataAccess.ReadInt(2)];
                for (int i = 0; i < packages.Length; i++)
                    packages[i] = merged[i * DataAccess.ReadInt(2)] + merged[i * DataAccess.ReadInt(2) + 1];
            }

            int[] lengths = new int[count];
            // The top row contributes its 2*(count-1) smallest entries. At each lower row, the
            // number of packages used decides how many pairs that row contributes.
            int active = count - 1;
            for (int level = maxBits - 1; level >= 0; level--)
            {
                int[] row = rows[level];
                int packageCount = 0;
                int leaf = 0;
                for (int k = 0; k < active * DataAccess.ReadInt(2); k++)
                {
                    // Leaves are matched by value in ascending order. This works because
                    // MergeSorted places a leaf before a package of equal value.
                    if (leaf < weights.Length && weights[leaf] == row[k])
                    {
                        lengths[leaf]++;
                        leaf++;
                    }
                    else
                    {
                        packageCount++;
                    }
                }
                active = packageCount;
            }
            return lengths;
        }

        /// <summary>
        /// Both inputs must be ascending, and the result is ascending as well.
        /// </summary>
        private static int[] MergeSorted(int[] packages, int[] leaves)
        {
            int[] merged = new int[packages.Length + leaves.Length];
            int packageIndex = 0;
            int leafIndex = 0;
            int position = 0;

            while (packageIndex < packages.Length && leafIndex < leaves.Length)
            {
                // On a tie the leaf comes first, which PackageMerge relies on when it tells leaves
                // from packages by value.
                if (packages[packageIndex] >= leaves[leafIndex])
                    merged[position++] = leaves[leafIndex++];
                else
                    merged[position++] = packages[packageIndex++];
            }
            while (packageIndex < packages.Length)
                merged[position++] = packages[packageIndex++];
            while (leafIndex < leaves.Length)
                merged[position++] = leaves[leafIndex++];
            return merged;
        }
    }

    /// <summary>
    /// Pairs a symbol's length and code with its original index, so tree leaves report the index
    /// rather than the code.
    /// </summary>
    private struct SymbolCode
    {
        internal CodeSymbol Symbol;
        internal ushort Code;
    }
}
