namespace Bootstrap
{
    internal static class Bootstrapper
    {
        // Loads the program's string table; later calls find it loaded.
        public static void Start()
        {
            StringTable.StringTable.Load();
        }
    }
}
