/*
 * Holds one run's request: install, uninstall, or a path to convert.
 */
namespace ReverseEnvVar
{
    public class CommandLineArgs
    {
        public bool Install { get; set; }
        public bool Unistall { get; set; }
        public string Path { get; set; }
    }
}
