/*
 * Stand-in for the game's remote-config server bin/_lsrv/登录器远程配置服务器.exe: it does no work
 * and runs until it is killed. build.sh bundles it with mkbundle into a native executable of that
 * name, so that the process shows that name and its own path as main module, as Launcher.cs expects.
 */
public class Lsrv
{
    public static void Main() { System.Threading.Thread.Sleep(-1); }
}
