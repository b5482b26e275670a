/*
 * Builds the setup options window without showing it, checks that its lansalinLogo picture holds a
 * 48 by 48 image, and disposes it.
 */
using System.Drawing;
using System.Windows.Forms;
using LansaLin.ClientSetup;
using Xunit;

namespace LansaLin.Tests {
    public class SetupWindowTests {
        [Fact]
        public void OptionsWindowIsBuiltWithItsLogoAndDisposed() {
            var window = SetupOptions.CreateWindow();
            Assert.Equal(new Size(48, 48), ((PictureBox)window.Controls["lansalinLogo"]).Image.Size);
            window.Dispose();
        }
    }
}
