// Stand-in for the GARLADOR file-handling web service: a WCF service (basicHttpBinding) on 127.0.0.1 that
// implements the contract of the engine's service reference and serves the image files of one folder,
// found by the file name of the path asked for, with the service's faults (not found, bad extension, too large).
// As a program: FileHandling.exe --port N --folder FOLDER [--max BYTES]; the address is http://127.0.0.1:N/FileHandling
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using RennoZa.GARLADORFileHandlingServiceReference;

namespace FileHandling
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Service : FileHandlingServiceContract
    {
        private static readonly string[] Extensions = { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff" };
        private readonly string folder;
        private readonly long max;

        public Service(string folder, long max) { this.folder = folder; this.max = max; }

        public ImageFileResponse GetImageFile(FileRequest request)
        {
            string path = request.FileRequestInformation == null ? "" : request.FileRequestInformation.FilePath ?? "";
            string name = path.Substring(path.Replace('\\', '/').LastIndexOf('/') + 1);
            if (Array.IndexOf(Extensions, Path.GetExtension(name).ToLowerInvariant()) < 0)
                throw new FaultException<InvalidExtensionFault>(new InvalidExtensionFault(), "Invalid extension: " + name);
            string file = Path.Combine(folder, name);
            if (name.Length == 0 || !File.Exists(file))
                throw new FaultException<FileNotFoundFault>(new FileNotFoundFault(), "File not found: " + path);
            if (new FileInfo(file).Length > max)
                throw new FaultException<FileExceedsMaximumSizeFault>(new FileExceedsMaximumSizeFault(), "File exceeds the maximum size: " + path);
            return new ImageFileResponse(new ImageFileData { ImageFileByteArray = File.ReadAllBytes(file) });
        }

        public ImageFileResponse GetImageFileOverHttp(FileRequest request)
        {
            return GetImageFile(request);
        }

        public static ServiceHost Start(int port, string folder, long max)
        {
            ServiceHost host = new ServiceHost(new Service(folder, max), new Uri("http://127.0.0.1:" + port + "/FileHandling"));
            host.AddServiceEndpoint(typeof(FileHandlingServiceContract), new BasicHttpBinding { HostNameComparisonMode = HostNameComparisonMode.Exact }, "");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            int port = 8733;
            string folder = ".";
            long max = 4 * 1024 * 1024;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--folder") folder = args[i + 1];
                else if (args[i] == "--max") max = long.Parse(args[i + 1]);
            }
            Start(port, folder, max);
            Console.WriteLine("FileHandling listening on http://127.0.0.1:" + port + "/FileHandling, serving " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
