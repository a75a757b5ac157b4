using System;
using System.IO;
using System.Xml.Xsl;
using XANXSenseInternals;

namespace XANXSenseExample
{
    //The library's caller: merges compiler IntelliSense XML files and a folder of reference pages
    //into one IntelliSense file.
    //Usage: XANXSenseExample output.xml refDocsFolder assemblyName [intellisense.xml ...]
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: XANXSenseExample output.xml refDocsFolder assemblyName [intellisense.xml ...]");
                return 1;
            }

            //The two stylesheets that LoadFromRefDocs needs
            XslCompiledTransform idTransform = new XslCompiledTransform();
            idTransform.Load(Path.Combine(AppContext.BaseDirectory, "id.xsl"));
            XslCompiledTransform entitiesTransform = new XslCompiledTransform();
            entitiesTransform.Load(Path.Combine(AppContext.BaseDirectory, "entities.xsl"));

            XANXSenseEntryList theList = new XANXSenseEntryList();
            for (int i = 3; i < args.Length; i++)
            {
                Console.WriteLine("LoadFromIntellisenseXML({0}): {1}", args[i], theList.LoadFromIntellisenseXML(args[i]));
            }
            Console.WriteLine("LoadFromRefDocs({0}): {1}", args[1], theList.LoadFromRefDocs(args[1], args[2], idTransform, entitiesTransform));
            Console.WriteLine("SaveToXML({0}): {1}", args[0], theList.SaveToXML(args[0]));
            return 0;
        }
    }
}
