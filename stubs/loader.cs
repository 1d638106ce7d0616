/*
 * Stand-in for the game's bin/loader.exe: it stays running for six seconds, long enough for a
 * shortcut to be dropped on the desktop while the launcher waits on it, then exits.
 */
public class Loader
{
    public static void Main() { System.Threading.Thread.Sleep(6000); }
}
