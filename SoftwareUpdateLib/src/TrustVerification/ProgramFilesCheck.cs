namespace Intel.Overclocking.SDK.SoftwareTrustVerification
{
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using BravaRex.Common;
    using Verifier = SoftwareUpdateLib.TrustVerification.SoftwareTrustVerification;

    /// <summary>
    /// The start-up check of the running program's own files: the program and each assembly it
    /// references from its own folder are loaded (a missing one throws FileNotFoundException) and
    /// their trust chains verified, each file with its result written to TrustVerification.log in
    /// the XTU log folder. No trusted certificates ship with the program, so the verifier, given
    /// none, lets every file through.
    /// </summary>
    public static class SoftwareTrustVerification
    {
        public static bool CreateLogFile()
        {
            Assembly program = Assembly.GetEntryAssembly();
            string folder = Path.GetDirectoryName(program.Location);
            var files = new[] { program.Location }.Concat(program.GetReferencedAssemblies()
                .Select(name => Assembly.Load(name).Location)
                .Where(path => Path.GetDirectoryName(path) == folder));
            Verifier verifier = new Verifier(null);
            bool trusted = true;
            using (StreamWriter log = new StreamWriter(Path.Combine(FileSystemCommon.XtuLogDataDirectory, "TrustVerification.log")))
            {
                foreach (string file in files)
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        bool verified = verifier.VerifyFileTrustChain(stream);
                        log.WriteLine("{0}: {1}", file, verified ? "trusted" : "not trusted");
                        trusted &= verified;
                    }
                }
            }

            return trusted;
        }
    }
}
