// Stand-in for Encode, the program of the NPDB's Interface Control Document Transfer Program (ITP) that takes on a new
// ITP password; the ITP can't be had here. Run as `java Encode PASSWORD` in its folder (SqlSelect.updateITP does so):
// it keeps the password in the file password.txt of that folder and exits 0.
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Paths;

public class Encode
{
    public static void main(String[] args) throws Exception
    {
        if (args.length != 1)
        {
            System.err.println("usage: java Encode PASSWORD");
            System.exit(2);
        }
        Files.write(Paths.get("password.txt"), args[0].getBytes(StandardCharsets.UTF_8));
    }
}
