/*
 * Checks CertificateGridElement. Constructor values come back unchanged, and ToString gives the
 * first (name) argument. GetLocalizedPropertyName maps property names to column headers, gives an
 * empty header for the icon column and throws for unknown names. Icon returns a 16-pixel icon
 * whose centre pixel is transparent for a valid certificate and opaque red for an invalid one.
 */
using System;
using System.Drawing;
using Document.Signer.API;
using Xunit;

namespace Document.Signer.API.Tests
{
    public class GridElementTests
    {
        // Job 14: values as given, localized column names and the icon chosen by validity.
        [Fact]
        public void Values_ColumnNames_Icons()
        {
            var valid = new CertificateGridElement("Petar Petrovic", "Test CA", "101", "202", true, null, null, null);
            var invalid = new CertificateGridElement("Marko Markovic", "Test CA", "103", "204", false, null, null, null);

            Assert.Equal("Petar Petrovic", valid.ToString());
            Assert.Equal("202", valid.LegalId);
            Assert.Equal("Company tax ID", CertificateGridElement.GetLocalizedPropertyName("CompanyTaxId"));
            Assert.Equal("Legal ID", CertificateGridElement.GetLocalizedPropertyName("LegalId"));
            // The icon column gets an empty header.
            Assert.Equal(string.Empty, CertificateGridElement.GetLocalizedPropertyName(CertificateGridElement.IconPropertyName));
            // Assert.Throws matches the exact type, so the lookup must throw a plain Exception,
            // not a subclass.
            Assert.Throws<Exception>(() => CertificateGridElement.GetLocalizedPropertyName("Missing"));

            // The placeholder icons: valid is transparent, revoked is red.
            using (Icon icon = valid.Icon)
            using (Bitmap bitmap = icon.ToBitmap())
            {
                Assert.Equal(16, icon.Width);
                // An alpha of 0 at the centre means fully transparent.
                Assert.Equal(0, bitmap.GetPixel(8, 8).A);
            }
            using (Icon icon = invalid.Icon)
            using (Bitmap bitmap = icon.ToBitmap())
                Assert.Equal(Color.FromArgb(255, 255, 0, 0).ToArgb(), bitmap.GetPixel(8, 8).ToArgb());
        }
    }
}
