/*
 * Tests the entry list end to end with real files in a temporary folder that is new for each test.
 * Each test writes IntelliSense XML or reference pages through the helpers and loads them into a
 * fresh list. It then saves the list and reads the output back, checking member order and text
 * with XPath. xUnit builds a new instance for each test, so the constructor and Dispose bracket
 * each test's folder. Loading reference pages needs id.xsl and entities.xsl beside the test
 * binaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using XANXSenseInternals;
using Xunit;

namespace XANXSenseInternals.Tests
{
    public class XANXSenseEntryListTests : IDisposable
    {
        /// <summary>
        /// Everything a test writes, including out.xml and the refdocs tree, lives under this
        /// folder.
        /// </summary>
        private string m_szFolder;
        private XANXSenseEntryList m_list;

        public XANXSenseEntryListTests()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) keeps folders from tests running
            // at the same time apart.
            m_szFolder = Path.Combine(Path.GetTempPath(), "xanxsense-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(m_szFolder);
            m_list = new XANXSenseEntryList();
        }

        public void Dispose()
        {
            Directory.Delete(m_szFolder, true);
        }

        /// <summary>
        /// Creates any missing parent folders first, so nested paths such as Sub/Sub.xml work, and
        /// returns the full path for the load calls.
        /// </summary>
        private string Write(string relativePath, string text)
        {
            string fullpath = Path.Combine(m_szFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullpath));
            File.WriteAllText(fullpath, text);
            return fullpath;
        }

        /// <summary>
        /// Builds the compiler shape doc/assembly/name followed by members; members is raw XML
        /// pasted in as is, and an empty string gives an empty members element.
        /// </summary>
        private string WriteIntellisense(string name, string assembly, string members)
        {
            return Write(name, "<doc><assembly><name>" + assembly + "</name></assembly><members>" + members + "</members></doc>");
        }

        /// <summary>
        /// Pages go under refdocs with a xanx root; a null id leaves out the attribute entirely,
        /// for example id "T:A" with body "&lt;x/&gt;" gives &lt;xanx
        /// id="T:A"&gt;&lt;x/&gt;&lt;/xanx&gt;.
        /// </summary>
        private string WritePage(string relativePath, string id, string body)
        {
            return Write(Path.Combine("refdocs", relativePath), "<xanx" + (id == null ? "" : " id=\"" + id + "\"") + ">" + body + "</xanx>");
        }

        /// <summary>
        /// Loads both stylesheets on each call and passes the assembly name "Widgets", so pages
        /// whose syntax namespace differs are expected to be skipped.
        /// </summary>
        private bool LoadRefDocs()
        {
            XslCompiledTransform idTransform = new XslCompiledTransform();
            idTransform.Load(Path.Combine(AppContext.BaseDirectory, "id.xsl"));
            XslCompiledTransform entitiesTransform = new XslCompiledTransform();
            entitiesTransform.Load(Path.Combine(AppContext.BaseDirectory, "entities.xsl"));
            return m_list.LoadFromRefDocs(Path.Combine(m_szFolder, "refdocs"), "Widgets", idTransform, entitiesTransform);
        }

        /// <summary>
        /// Fails the test at once if SaveToXML returns false, then parses the file so assertions
        /// can use XPath.
        /// </summary>
        private XmlDocument SaveAndRead()
        {
            string fullpath = Path.Combine(m_szFolder, "out.xml");
            Assert.True(m_list.SaveToXML(fullpath));
            XmlDocument theDoc = new XmlDocument();
            theDoc.Load(fullpath);
            return theDoc;
        }

        /// <summary>
        /// Names come back in document order, which is the order the entries were saved in.
        /// </summary>
        private static string[] MemberNames(XmlDocument theDoc)
        {
            return theDoc.SelectNodes("doc/members/member").Cast<XmlElement>().Select(e => e.GetAttribute("name")).ToArray();
        }

        /// <summary>
        /// Throws if nothing matches, so tests that expect an absent element call SelectSingleNode
        /// directly instead.
        /// </summary>
        private static string Text(XmlDocument theDoc, string xpath)
        {
            return theDoc.SelectSingleNode(xpath).InnerText;
        }

        //Merging

        [Fact]
        public void LoadFromIntellisenseXML_MergesFilesInLoadOrder()
        {
            Assert.True(m_list.LoadFromIntellisenseXML(WriteIntellisense("a.xml", "Widgets",
                "<member name=\"T:A\"><summary>Type A.</summary></member>" +
                "<member name=\"M:A.Run(System.Int32)\"><summary>Runs.</summary><param name=\"n\">Times.</param><returns>Done.</returns></member>")));
            Assert.True(m_list.LoadFromIntellisenseXML(WriteIntellisense("b.xml", "Widgets", "<member name=\"T:B\"/>")));

            XmlDocument theDoc = SaveAndRead();
            Assert.Equal("Widgets", Text(theDoc, "doc/assembly/name"));
            // b.xml's member follows both of a.xml's, so a second file appends to the list rather
            // than replacing it.
            Assert.Equal(new[] { "T:A", "M:A.Run(System.Int32)", "T:B" }, MemberNames(theDoc));
            Assert.Equal("Runs.", Text(theDoc, "//member[2]/summary"));
            Assert.Equal("Times.", Text(theDoc, "//member[2]/param[@name='n']"));
            Assert.Equal("Done.", Text(theDoc, "//member[2]/returns"));
        }

        [Fact]
        public void LoadFromIntellisenseXML_ReturnsFalseForMalformedFileOrNoMember()
        {
            // Truncated XML fails to parse; a well-formed file with no member also returns false.
            Assert.False(m_list.LoadFromIntellisenseXML(Write("bad.xml", "<doc><members>")));
            Assert.False(m_list.LoadFromIntellisenseXML(WriteIntellisense("empty.xml", "Widgets", "")));
        }

        [Fact]
        public void LoadFromIntellisenseXML_SkipsUnnamedMembersAndParams_KeepsFirstRepeatedParam()
        {
            // The first member has no name and the first param has no name; both are expected to
            // be dropped.
            m_list.LoadFromIntellisenseXML(WriteIntellisense("a.xml", "Widgets",
                "<member><summary>No name.</summary></member>" +
                "<member name=\"M:A.Run\"><param>No name.</param><param name=\"n\">First.</param><param name=\"n\">Second.</param></member>"));

            XmlDocument theDoc = SaveAndRead();
            Assert.Equal(new[] { "M:A.Run" }, MemberNames(theDoc));
            Assert.Equal("First.", Text(theDoc, "//member/param"));
            // Only the first of the two "n" params is kept.
            Assert.Single(theDoc.SelectNodes("//member/param"));
        }

        //Reference pages

        [Fact]
        public void LoadFromRefDocs_FlattensPageIntoSummaryParamsAndReturns()
        {
            WritePage("Run.xml", "M:Widgets.Gadget.Run(System.Boolean)",
                "<abstract>Runs <a a=\"T:Widgets.Part\"/> items<mdash/>see <a a=\"M:Widgets.Gadget.Stop\">Stop</a>.</abstract>" +
                "<syntax namespace=\"Widgets\"><method><m name=\"fast\"><true/> for speed, else <false/>.</m><return>Whether it ran.</return></method></syntax>");

            Assert.True(LoadRefDocs());
            XmlDocument theDoc = SaveAndRead();
            Assert.Equal(new[] { "M:Widgets.Gadget.Run(System.Boolean)" }, MemberNames(theDoc));
            // A link with no text shows its target with the "T:" prefix stripped, a link with text
            // shows that text, and mdash becomes U+2014.
            Assert.Equal("Runs Widgets.Part items\u2014see Stop.", Text(theDoc, "//member/summary"));
            // The true and false elements turn into the plain words.
            Assert.Equal("true for speed, else false.", Text(theDoc, "//member/param[@name='fast']"));
            Assert.Equal("Whether it ran.", Text(theDoc, "//member/returns"));
        }

        [Fact]
        public void LoadFromRefDocs_TakesSubfoldersFirst_SkipsNonPagesOtherAssembliesAndPagesWithoutId()
        {
            // Of the five pages, only Root and Sub have an id, a syntax element and the "Widgets"
            // namespace.
            WritePage("Root.xml", "T:Root", "<syntax namespace=\"Widgets\"/>");
            WritePage("NoId.xml", null, "<syntax namespace=\"Widgets\"/>");
            WritePage("NoSyntax.xml", "T:NoSyntax", "<abstract>Not a page.</abstract>");
            WritePage("Other.xml", "T:Other", "<syntax namespace=\"Gizmos\"/>");
            WritePage(Path.Combine("Sub", "Sub.xml"), "T:Sub", "<syntax namespace=\"Widgets\"/>");

            Assert.True(LoadRefDocs());
            // Sub comes before Root, so pages in subfolders are loaded before the folder's own
            // files.
            Assert.Equal(new[] { "T:Sub", "T:Root" }, MemberNames(SaveAndRead()));
        }

        [Fact]
        public void LoadFromRefDocs_MyNameOnConstructorGivesTypeName()
        {
            // The id's "#ctor" part is dropped, so myname expands to "Widgets.Gadget".
            WritePage("Ctor.xml", "M:Widgets.Gadget.#ctor", "<abstract>Creates a <myname/>.</abstract><syntax namespace=\"Widgets\"/>");

            LoadRefDocs();
            Assert.Equal("Creates a Widgets.Gadget.", Text(SaveAndRead(), "//member/summary"));
        }

        [Fact]
        public void LoadFromRefDocs_MissingRootReturnsTrueAndLeavesNothingToSave()
        {
            // No refdocs folder exists yet; the load still succeeds but adds nothing, so saving
            // then reports false.
            Assert.True(LoadRefDocs());
            Assert.False(m_list.SaveToXML(Path.Combine(m_szFolder, "out.xml")));
        }

        //Saving

        [Fact]
        public void SaveToXML_WritesNothingAfterClear()
        {
            m_list.LoadFromIntellisenseXML(WriteIntellisense("a.xml", "Widgets", "<member name=\"T:A\"/>"));
            // After Clear, saving reports false and creates no file.
            m_list.Clear();

            string fullpath = Path.Combine(m_szFolder, "out.xml");
            Assert.False(m_list.SaveToXML(fullpath));
            Assert.False(File.Exists(fullpath));
        }

        [Fact]
        public void SaveToXML_LeavesReadOnlyFileUntouched()
        {
            m_list.LoadFromIntellisenseXML(WriteIntellisense("a.xml", "Widgets", "<member name=\"T:A\"/>"));
            // The output path already exists as a read-only file holding "kept".
            string fullpath = Write("out.xml", "kept");
            File.SetAttributes(fullpath, FileAttributes.ReadOnly);

            // SaveToXML still returns true, yet the file keeps its old content.
            Assert.True(m_list.SaveToXML(fullpath));
            Assert.Equal("kept", File.ReadAllText(fullpath));
        }

        [Fact]
        public void SaveToXML_LeavesOutEmptySummaryAndReturns_WritesEmptyParamAndAssemblyName()
        {
            // The abstract and return are empty and param "n" has no text; no IntelliSense file is
            // loaded.
            WritePage("Run.xml", "M:A.Run", "<abstract/><syntax namespace=\"Widgets\"><m name=\"n\"/><return/></syntax>");

            LoadRefDocs();
            XmlDocument theDoc = SaveAndRead();
            // With only reference pages loaded, the saved assembly name is empty even though
            // "Widgets" was passed to the loader.
            Assert.Equal("", Text(theDoc, "doc/assembly/name"));
            // Empty summary and returns elements are left out, while the empty param is still
            // written.
            Assert.Null(theDoc.SelectSingleNode("//member/summary"));
            Assert.Null(theDoc.SelectSingleNode("//member/returns"));
            Assert.Equal("", Text(theDoc, "//member/param[@name='n']"));
        }
    }
}
