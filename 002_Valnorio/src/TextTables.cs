public static class TextTables
{
    public static string? DescribeRegion(int x, int y, int width, int height) => throw new NotImplementedException();
    public static void Show(string text) => throw new NotImplementedException();
    public static void Reset() => throw new NotImplementedException();
}
