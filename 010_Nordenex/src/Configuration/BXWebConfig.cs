/*
 * Loads an XML configuration file from a path, wraps four of its sections in typed objects, and
 * saves the document back out. Load must run first: until then the section properties are null and
 * the parameterless Save has an empty path.
 */
using System.Xml;
namespace Nordenex.Configuration
{
    public class BXWebConfig
    {
        private string path = string.Empty;
        private XmlDocument config = new XmlDocument();
        private BXXmlHelper helper = new BXXmlHelper();
        private BXConnectionStrings connectionStrings;
        private BXHttpModules httpModules;
        private BXHttpModules webServerModules;
        private BXCompilationAssemblies compilationAssemblies;

        public BXConnectionStrings ConnectionStrings
        {
            get { return this.connectionStrings; }
        }

        public BXHttpModules HttpModules
        {
            get { return this.httpModules; }
        }

        public BXHttpModules WebServerModules
        {
            get { return this.webServerModules; }
        }

        public BXCompilationAssemblies CompilationAssemblies
        {
            get { return this.compilationAssemblies; }
        }

        public XmlDocument RawDocument
        {
            get { return this.config; }
        }

        public bool Load(string path)
        {
            // The path is stored before loading, so if Load throws, Save() still targets this new
            // path.
            this.path = path;
            this.config.Load(path);


            this.connectionStrings = new BXConnectionStrings(this.helper.EnsureNodeByPath(@"configuration\connectionStrings", this.config));
            this.httpModules = new BXHttpModules(this.helper.EnsureNodeByPath(@"configuration\system.web\httpModules", this.config));
            // The same BXHttpModules type wraps both the system.web and the system.webServer
            // module lists.
            this.webServerModules = new BXHttpModules(this.helper.EnsureNodeByPath(@"configuration\system.webServer\modules", this.config));
            this.compilationAssemblies = new BXCompilationAssemblies(this.helper.EnsureNodeByPath(@"configuration\system.web\compilation\assemblies", this.config));
            // Any failed load throws rather than returning false.
            return true;
        }

        public void Save(string path)
        {
            this.config.Save(path);
        }

        public void Save()
        {
            // Writes to the path given to the most recent Load.
            this.config.Save(this.path);
        }
    }
}
