namespace ePrintLegacyCleaning.Example
{
    static class Program
    {
        /// <summary>
        /// Cleans what the cleaning list named by the first argument lists.
        /// </summary>
        static void Main(string[] args)
        {
            EPrintLegacyCleaning.Clean(args[0]);
        }
    }
}
