/*
 * Exercises the destination-sign tooling for trains on throwaway copies of the TESTTREN train: ACE
 * image save and load, creating, applying and deleting a destination, refusing bad names, and the
 * editor form. Each test that changes files copies the train to a fresh temp folder so the shipped
 * data stays as it is. Images are compared pixel by pixel through Px.
 */
namespace SelectOR.Tests;

public class TeleEditorTests
{
    /// <summary>
    /// Flattens the bitmap row by row into ARGB ints, so the pixel at (x, y) sits at index
    /// y*Width+x.
    /// </summary>
    static int[] Px(Bitmap b) => Enumerable.Range(0, b.Width * b.Height).Select(i => b.GetPixel(i % b.Width, i / b.Width).ToArgb()).ToArray();

    // copia del tren de prueba, para no tocar los datos
    static List<string> Train()
    {
        string src = Path.Combine(AppContext.BaseDirectory, "data", "Content", "TRAINS", "TRAINSET", "TESTTREN"), dst = Path.Combine(Path.GetTempPath(), "tele-" + Guid.NewGuid().ToString("N"));
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // Drops the source prefix and its separator to keep the path relative to the train
            // folder.
            var to = Path.Combine(dst, f.Substring(src.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        return new List<string> { dst };
    }

    [Fact]
    public void AceSavedThenLoadedKeepsPixelsAndFlags()
    {
        using var b = new Bitmap(16, 8);
        for (int y = 0; y < 8; y++) for (int x = 0; x < 16; x++) b.SetPixel(x, y, Color.FromArgb(x < 8 ? 255 : 0, x * 16, y * 30, (x * y) % 256));
        string p = Path.GetTempFileName();
        AceImage.Save(b, p, 0x1101);                                     // RGB con máscara y mipmaps
        using var r = AceImage.Load(p, out int flags);
        Assert.Equal(0x1101, flags);
        // Pixels with zero alpha compare as 0, so the colour under a fully transparent pixel is
        // not compared.
        Assert.Equal(Px(b).Select(c => c >>> 24 == 0 ? 0 : c), Px(r).Select(c => c >>> 24 == 0 ? 0 : c));
    }

    [Fact]
    public void NewDestinationCarriesTheTextAndDeleteRestoresTheOriginal()
    {
        var folders = Train();
        string train = Path.Combine(folders[0], "destinos.ace"), madrid = Path.Combine(folders[0], "Destinos", "MADRID", "destinos.ace");
        var before = File.ReadAllBytes(train);
        // The copied train starts with MADRID installed, and its destinos.ace bytes were saved
        // above for comparison after the delete.
        Assert.Equal("MADRID", Teleindicadores.Installed(folders));
        Assert.Null(TeleEditor.Save(folders, "MADRID", "Soria nueva", new List<string> { "SORIA" }, false));
        using (var a = AceImage.Load(madrid)) using (var n = AceImage.Load(Path.Combine(folders[0], "Destinos", "Soria_nueva", "destinos.ace")))
        {
            int[] pa = Px(a), pn = Px(n);
            Assert.Equal(pa[0], pn[0]);                                 // el marco no se toca
            // The range covers indices 768 to 3327; at least one of those pixels must differ
            // between the original sign and the new one.
            Assert.Contains(Enumerable.Range(6 * 128, 20 * 128), i => pa[i] != pn[i]);   // el texto sí
        }
        Assert.Contains(Teleindicadores.Destinations(folders), d => d.name == "Soria_nueva");
        Assert.Null(Teleindicadores.Apply(folders, "Soria_nueva"));
        Assert.Equal("Soria_nueva", Teleindicadores.Installed(folders));
        Assert.Null(TeleEditor.Delete(folders, "Soria_nueva"));
        // Deleting the applied destination must put back the train's destinos.ace byte for byte as
        // it was read at the start.
        Assert.Equal(before, File.ReadAllBytes(train));
        Assert.False(Directory.Exists(Path.Combine(folders[0], "Destinos", "Soria_nueva")));
        Assert.NotNull(TeleEditor.Delete(folders, "MADRID"));            // el del autor no se borra
    }

    [Fact]
    public void FormListsTheSignsWithAPreview()
    {
        using var f = new TeleEditorForm(Train(), "TESTTREN");
        // Walks every nested control recursively, yielding each parent before its children.
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        Assert.Equal(new[] { "MADRID" }, All(f).OfType<ListBox>().Single().Items.Cast<string>());
        Assert.Contains(All(f).OfType<PictureBox>(), p => p.Image != null);
    }

    [Fact]
    public void BadNamesAreRefused()
    {
        var folders = Train();
        // The expected message goes through I18n.T, so the test holds whatever language is set.
        Assert.Equal(I18n.T("Ponle un nombre al destino."), TeleEditor.Save(folders, "MADRID", " .. ", new List<string> { "X" }, false));
        Assert.NotNull(TeleEditor.Save(folders, "MADRID", "MADRID", new List<string> { "X" }, false));   // ya es del autor
        // Neither refused save may leave a folder behind, so only MADRID stays under Destinos.
        Assert.Single(Directory.GetDirectories(Path.Combine(folders[0], "Destinos")));
    }
}
