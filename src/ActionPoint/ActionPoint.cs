using System.IO;

namespace Lorvator.ActionPoint
{
    public static class ActionPoint
    {
        /// <summary>
        /// The folder of the program's assembly, where its settings and string table are shipped.
        /// </summary>
        public static string AssemblyDirectory
        {
            get { return Path.GetDirectoryName(typeof(ActionPoint).Assembly.Location); }
        }
    }
}
