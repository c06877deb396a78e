namespace Cytaren.Cli;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.Error.WriteLine("usage: cytaren VERB [--job FILE.json] [--name value]...");
        return 2;
    }
}
