/*
 * Parses a server, a database and a call name from the command line, passes the remaining
 * arguments to one report-engine method as its positional parameters, and prints what that method
 * returns. Arguments after the call name are read through a zero-based accessor that gives an
 * empty string past the end, so missing optional arguments become empty text. Numeric arguments
 * still go through int.Parse, so a missing or non-numeric id throws. The exit code is 2 for too
 * few arguments or an unknown call, and 0 otherwise.
 */
using System;
using RennoZa;

namespace ReportCall
{
    /// <summary>
    /// The report engine's public calls from the command line, as the programs that call the engine make them:
    /// ReportCall.exe SERVER DATABASE CALL ARGUMENTS... prints what the call gives back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("ReportCall.exe SERVER DATABASE CALL ARGUMENTS...\n"
                    + "  filter      l_rs_real filtType [fac_cd] [l_syslogin]\n"
                    + "  applyfilter l_rs_real table\n"
                    + "  list        l_rs_list l_rs_real initials [l_syslogin] [fac_cd]\n"
                    + "  letter      l_rs_let l_rs_real initials [otherData]\n"
                    + "  verify      l_rs_let l_rs_real initials l_syslogin fac_cd typeOfSourceRecord\n"
                    + "  export      l_exports l_rs_real initials [l_syslogin] [fac_cd]\n"
                    + "  report      reportType l_report l_rs_real filtType [otherData] [header] [buffer]\n"
                    + "  oppe        link [l_syslogin] [fac_cd]");
                return 2;
            }
            string server = args[0], database = args[1];
            // arg(0) is the first argument after the call name; for "list 5 7 ab", arg(0) is "5",
            // arg(1) is "7", arg(2) is "ab" and arg(3) is "".
            Func<int, string> arg = i => i + 3 < args.Length ? args[i + 3] : "";
            RSList list = new RSList();
            // the caller's application path: it names the file-handling endpoint of App.config (WSFileHandling)
            list.virtualPath = "/";
            switch (args[2].ToLower())
            {
                case "filter":
                    // The facility code and login id are appended to the database argument with no
                    // separator between them; fac_cd A and login 3 give "db:FAC_CD=AL_SYSLOGIN=3".
                    Console.WriteLine(new RSFilt().Execute(server, database + ":FAC_CD=" + arg(2) + "L_SYSLOGIN=" + arg(3), int.Parse(arg(0)), int.Parse(arg(1))));
                    break;
                case "applyfilter":
                    Console.WriteLine(new RSFilt().GetApplyFilter(server, database, int.Parse(arg(0)), arg(1)));
                    break;
                case "list":
                    // The usage line puts l_rs_real second, but genList takes it last as an int,
                    // so the arguments are reordered here.
                    Console.WriteLine(list.genList(server, database, arg(0), arg(2), arg(3), arg(4), int.Parse(arg(1))));
                    break;
                case "letter":
                    Console.WriteLine(list.genLet(server, database, arg(0), arg(2), int.Parse(arg(1)), arg(3), false, false, "", 0, 0));
                    break;
                case "verify":
                    Console.WriteLine(list.genLetV(server, database, arg(0), arg(2), arg(3), arg(4), int.Parse(arg(1)), false, false, arg(5)));
                    break;
                case "export":
                    Console.WriteLine(list.genExport(server, database, arg(0), arg(2), arg(3), arg(4), int.Parse(arg(1))));
                    break;
                case "report":
                    Console.WriteLine(list.Execute(server, database, int.Parse(arg(2)), int.Parse(arg(3)), arg(0), int.Parse(arg(1)), arg(5), arg(6), "", "", arg(4), 0));
                    break;
                case "oppe":
                    Console.WriteLine(new OppeCalculator(server, database, arg(1), arg(2)).Calculate(int.Parse(arg(0))));
                    break;
                default:
                    Console.WriteLine("Error: no call " + args[2]);
                    return 2;
            }
            return 0;
        }
    }
}
