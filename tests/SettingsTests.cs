/*
 * Covers the settings dialog. The first test opens it twice from the main window. The second
 * delegate passed to OnUiThread sees each window that appears and returns whether it handled it:
 * the first opening edits and saves the dialog, and the second only reads back what the dialog
 * shows. Values are captured into locals and asserted after the UI run, together with a fresh
 * AppSettings.Load. The second test drives the auto-detect, context-menu and PATH buttons on a
 * dialog built directly.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using Xunit;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The 设置 dialog, opened from the main window.</summary>
    public class SettingsTests
    {
        [Fact]
        public void Fields_AreSavedToSettingsJson_AndShownOnNextOpen()
        {
            SaveSettings();
            string output = NewDir();
            // spunBelowOne starts at -1, so an unset value cannot pass the later check for 1.
            decimal shownConcurrent = 0, spunBelowOne = -1;
            object shownDuplicate = null;
            bool shownTray = false;
            int opened = 0;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Call(form, "MenuSettings_Click", form, EventArgs.Empty);
                    Call(form, "MenuSettings_Click", form, EventArgs.Empty);
                }
            }, box =>
            {
                // Any other window is left unhandled by returning false.
                if (!(box is SettingsForm)) return false;
                // opened counts settings dialogs: 0 means the first opening and anything else
                // means the second.
                if (opened++ == 0)
                {
                    var concurrent = Field<NumericUpDown>(box, "numMaxConcurrent");
                    concurrent.Value = 1;
                    // The range is 1 to 16, so stepping down from 1 stays at 1.
                    concurrent.DownButton();   // 1-16
                    spunBelowOne = concurrent.Value;
                    concurrent.Value = 3;
                    Field<NumericUpDown>(box, "numCpuThreads").Value = 2;
                    Field<TextBox>(box, "txtDefaultOutput").Text = output;
                    Field<ComboBox>(box, "cboDuplicateAction").SelectedItem = DuplicateAction.Skip;
                    Field<ComboBox>(box, "cboPostAction").SelectedItem = PostAction.CloseProgram;
                    Field<CheckBox>(box, "chkHideToTray").Checked = true;
                    // Saving is called directly, so the dialog is not closed here.
                    Call(box, "BtnSave_Click", box, EventArgs.Empty);
                }
                else
                {
                    shownConcurrent = Field<NumericUpDown>(box, "numMaxConcurrent").Value;
                    shownDuplicate = Field<ComboBox>(box, "cboDuplicateAction").SelectedItem;
                    shownTray = Field<CheckBox>(box, "chkHideToTray").Checked;
                    // The second dialog is closed without saving, so the stored values are still
                    // the ones from the first opening.
                    box.Close();
                }
                return true;
            });

            var saved = AppSettings.Load();
            Assert.Equal(1, spunBelowOne);
            Assert.Equal(3, saved.MaxConcurrentProcesses);
            Assert.Equal(2, saved.CpuThreadsPerTask);
            Assert.Equal(output, saved.DefaultOutputPath);
            Assert.Equal(DuplicateAction.Skip, saved.DuplicateFileAction);
            Assert.Equal(PostAction.CloseProgram, saved.PostConversionAction);
            Assert.True(saved.MinimizeToTrayDuringConversion);
            Assert.Equal(3, shownConcurrent);
            Assert.Equal(DuplicateAction.Skip, shownDuplicate);
            Assert.True(shownTray);
        }

        [Fact]
        public void AutoDetect_ContextMenuAndPath_ReportTheirResult()
        {
            // Blank tool paths make auto-detect fill the ffmpeg box itself.
            SaveSettings(s => { s.FfmpegPath = ""; s.PandocPath = ""; });
            string ffmpeg = null;
            OnUiThread(() =>
            {
                using (var form = new SettingsForm(AppSettings.Load()))
                {
                    form.Show();
                    Assert.Equal("自动检测完成！", ClickAndWait(form, "BtnAutoDetect_Click"));
                    ffmpeg = Field<TextBox>(form, "txtFfmpegPath").Text;
                    Assert.StartsWith("右键菜单注册成功！", ClickAndWait(form, "BtnRegisterContext_Click"));
                    Assert.Equal("右键菜单注销成功！", ClickAndWait(form, "BtnUnregisterContext_Click"));
                    // Only the mention of PATH is checked, not the whole message.
                    Assert.Contains("PATH", ClickAndWait(form, "BtnAddToPath_Click"));
                }
            });
            // Detection finds ffmpeg.exe in the tools folder next to the application.
            Assert.Equal(Path.Combine(Application.StartupPath, "tools", "ffmpeg.exe"), ffmpeg);
        }
    }
}
