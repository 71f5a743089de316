// Stand-in for the maker's MapsDumper (DigitizerTools.Common): writes maps and vectors as CSV cells, each ending in a comma.
using System.Text;

namespace DigitizerTools.Common
{
    public static class MapsDumper
    {
        public static T[,] To2DArray<T>(T[][] rows)
        {
            var result = new T[rows.Length, rows.Length == 0 ? 0 : rows[0].Length];
            for (int i = 0; i < rows.Length; i++)
            {
                for (int j = 0; j < rows[i].Length; j++)
                {
                    result[i, j] = rows[i][j];
                }
            }

            return result;
        }

        // A line per map row. logHeadLine adds a line of column numbers and leads each row with its number,
        // so the word a caller writes just before the table sits in its corner cell.
        // Every caller passes the four leading flags and the last two parameters as false and null: they keep their place and have no behaviour.
        public static string CreateMapFinalResultsDump<T>(bool flag1, bool flag2, bool flag3, bool flag4, bool logHeadLine, T[,] map, object reserved = null, bool reservedFlag = false)
        {
            var sb = new StringBuilder();
            if (logHeadLine)
            {
                for (int j = 0; j < map.GetLength(1); j++)
                {
                    sb.Append($",{j}");
                }

                sb.AppendLine(",");
            }

            for (int i = 0; i < map.GetLength(0); i++)
            {
                if (logHeadLine)
                {
                    sb.Append($"{i},");
                }

                for (int j = 0; j < map.GetLength(1); j++)
                {
                    sb.Append($"{map[i, j]},");
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }

        // The flags, and the axis name that the header carries, are kept in place with no behaviour
        public static StringBuilder CreateVectorFinalResults(bool flag1, bool flag2, string axisName, bool flag3, int[] values)
        {
            var sb = new StringBuilder();
            foreach (int value in values)
            {
                sb.Append($"{value},");
            }

            return sb;
        }

        public static void PrintVectorHeader<T>(bool flag, string axisName, StringBuilder output, T[] vector)
        {
            for (int i = 0; i < vector.Length; i++)
            {
                output.Append($"{axisName}{i},");
            }
        }
    }
}
