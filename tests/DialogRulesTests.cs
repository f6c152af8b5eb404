using MonPma;
using Xunit;

// The rules between the dialogs' boxes, without showing the dialogs.
public class DialogRulesTests
{
    [Fact]
    public void FlashDownloadFormKeepsItsBoxesConsistent()
    {
        using (FlashDownloadForm form = new FlashDownloadForm())
        {
            form.UseProjectHexFile = false;
            form.CustomHexFilePath = "/tmp/x.hex";
            form.UseProjectHexFile = true;
            Assert.Equal("", form.CustomHexFilePath);

            // Turning erase on ticks every sector; turning it off clears them.
            form.EraseFlash = false;
            form.EraseFlash = true;
            Assert.True(form.EraseCodeSector && form.EraseUserDataSector1 && form.EraseUserDataSector2);
            form.EraseCodeSector = false;
            Assert.False(form.EraseCodeSector);
            form.EraseFlash = false;
            form.EraseUserDataSector1 = true;
            Assert.False(form.EraseUserDataSector1);

            // Locks need the connector, and sector 1 needs sector 0.
            form.UseProgrammingConnector = true;
            form.LockSector1 = true;
            Assert.False(form.LockSector1);
            form.LockSector0 = true;
            form.LockSector1 = true;
            Assert.True(form.LockSector1);
            form.UseProgrammingConnector = false;
            Assert.False(form.LockSector0);
            Assert.False(form.LockSector1);
        }
    }
}
