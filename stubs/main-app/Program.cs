// Stand-in for the main application that the updater keeps current: the
// update server stand-in serves it as the download; it prints one line when
// it starts, so that the restart can be seen.
public class Program
{
    private static void Main()
    {
        System.Console.WriteLine("main application started");
    }
}
