public static class UpdateGuard
{
    public static bool IsBusy() => throw new NotImplementedException();
    public static void Focus() => throw new NotImplementedException();
}
