using Xunit;

namespace SyraVia.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void GetPackageMatchesPartsAbbreviationsAndTheEmbeddedPackage()
        {
            using (Machine machine = new Machine())
            {
                machine.InChild(CheckMatches);
            }
        }

        internal static void CheckMatches(string[] args)
        {
            // Part of a name, without spaces, dots or dashes, and in any case.
            Assert.Same(Catalogue.Packages[2], Catalogue.GetPackage("Media Parser"));
            Assert.Same(Catalogue.Packages[4], Catalogue.GetPackage("h264"));
            // Part of two names: the first.
            Assert.Same(Catalogue.Packages[0], Catalogue.GetPackage("media control"));
            // One letter a word, and whole words.
            Assert.Same(Catalogue.Packages[1], Catalogue.GetPackage("amc sdk components"));
            // Abbreviated, with the embedded package assumed.
            Assert.Same(Catalogue.Packages[0], Catalogue.GetPackage("AMC"));
            Assert.Null(Catalogue.GetPackage("no such package"));
        }
    }
}
