/*
 * Tests the template tab from end to end. A user template is added, edited and saved, and edits
 * and deletion of built-ins are refused. The template then comes back in a new MainForm, is used
 * for a conversion and is deleted. Select switches to the tab and opens a template through the
 * double-click handler, while ConfirmDeletes answers Yes to the delete confirmation. Names get a
 * random six-character suffix, and each test deletes its template at the end, which is checked
 * through a fresh TemplateManager. AddFiles, PickRule and Convert come from MainFormTests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MultiFormatConverter.Models;
using MultiFormatConverter.Services;
using Xunit;
using static MultiFormatConverter.Tests.MainFormTests;
using static MultiFormatConverter.Tests.TestSupport;

namespace MultiFormatConverter.Tests
{
    /// <summary>The 参数模板设置 tab: add, edit, save, delete; kept in templates.json.</summary>
    public class TemplateEditorTests
    {
        private static void Select(MainForm form, string templateName)
        {
            var list = Field<ListView>(form, "lvTemplates");
            // Index 2 is the template tab; the tab is selected before the list is used.
            Field<TabControl>(form, "tabControlMain").SelectedIndex = 2;   // 参数模板设置
            // Clearing first leaves exactly one item selected for the double-click handler.
            list.SelectedIndices.Clear();
            // First throws if no item carries the name, which fails the test at this point.
            list.SelectedIndices.Add(list.Items.Cast<ListViewItem>().First(i => i.Text == templateName).Index);
            Call(form, "LvTemplates_DoubleClick", form, EventArgs.Empty);
        }

        private static Func<Form, bool> ConfirmDeletes => box =>
        {
            // Only the delete confirmation is answered; any other box returns false.
            if (MessageText(box) != "确定要彻底删除此模板吗？") return false;
            box.DialogResult = DialogResult.Yes;
            return true;
        };

        [Fact]
        public void UserTemplate_AddEditKeepConvertDelete_BuiltInsReadOnly()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            // The random suffix keeps names from clashing with templates already in
            // templates.json.
            string name = "我的 WAV " + Guid.NewGuid().ToString("N").Substring(0, 6);
            string mp3 = Tone(dir, "a.mp3");
            string preview = null;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Field<TextBox>(form, "txtTplName").Text = name;
                    Field<ComboBox>(form, "cboTplFormat").Text = "wav";
                    var command = Field<TextBox>(form, "txtTplPreview");
                    // The generated preview is kept before it is overwritten, so the test can
                    // check that it holds the input placeholder.
                    preview = command.Text;
                    command.Text = "ffmpeg -i [输入文件] -ar 8000 -c:a pcm_s16le -y [输出文件]";
                    Assert.Equal("已添加至库中。", ClickAndWait(form, "BtnTplAddNew_Click"));

                    Select(form, name);
                    Assert.Equal(name, Field<TextBox>(form, "txtTplName").Text);
                    // The saved edit changes the sample rate from 8000 to 11025.
                    command.Text = "ffmpeg -i [输入文件] -ar 11025 -c:a pcm_s16le -y [输出文件]";
                    Assert.Equal("保存成功。", ClickAndWait(form, "BtnTplSave_Click"));

                    Select(form, "MP3 标准");
                    Assert.Equal("MP3 标准", Field<TextBox>(form, "txtTplName").Text);
                    // Saving a built-in is refused, and the user is pointed to adding it as a new
                    // template.
                    Assert.Equal("系统内置模板只读，请「添加为新模板」。", ClickAndWait(form, "BtnTplSave_Click"));
                    Assert.Equal("内置模板不可删除。", ClickAndWait(form, "MenuTemplateDelete_Click"));
                }
                // A restart: the template comes back from templates.json and converts with its command.
                using (var form = new MainForm())
                {
                    form.Show();
                    AddFiles(form, mp3);
                    PickRule(form, "mp3", name);
                    Convert(form);
                    Select(form, name);
                    Call(form, "MenuTemplateDelete_Click", form, EventArgs.Empty);
                    Assert.DoesNotContain(name, Field<ListView>(form, "lvTemplates").Items.Cast<ListViewItem>().Select(i => i.Text));
                }
            }, ConfirmDeletes);

            Assert.Contains("[输入文件]", preview);
            // 11025 proves that the conversion used the edited command, not the first one.
            Assert.Equal("11025", Probe(Path.Combine(output, "a.wav"), "stream=sample_rate"));
            var stored = new TemplateManager();
            stored.LoadTemplates();
            // A fresh manager no longer finds the name, so the delete reached templates.json.
            Assert.DoesNotContain(stored.Templates, t => t.TemplateName == name);
        }

        [Fact]
        public void WavTemplate_SampleRate_ReachesPreviewSavedTemplateAndConversion()
        {
            string dir = NewDir(), output = Path.Combine(dir, "out");
            SaveSettings(s => { s.DefaultOutputPath = output; s.CompletionNotification = CompletionNotification.None; });
            string name = "WAV 8k " + Guid.NewGuid().ToString("N").Substring(0, 6);
            string mp3 = Tone(dir, "a.mp3");
            string saved = null;
            OnUiThread(() =>
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Field<TextBox>(form, "txtTplName").Text = name;
                    Field<ComboBox>(form, "cboTplFormat").Text = "wav";
                    // Setting the generated SampleRate control is enough to change the preview's
                    // -ar value.
                    Field<Panel>(form, "panelDynamicParams").Controls.Find("param_SampleRate", false)[0].Text = "8000";
                    Assert.Contains("-ar 8000", Field<TextBox>(form, "txtTplPreview").Text);
                    Assert.Equal("已添加至库中。", ClickAndWait(form, "BtnTplAddNew_Click"));
                    var stored = new TemplateManager();
                    stored.LoadTemplates();
                    // The stored parameter is read from a fresh manager, so it reflects the file
                    // on disk.
                    saved = stored.Templates.First(t => t.TemplateName == name).Parameters["SampleRate"];
                    AddFiles(form, mp3);
                    PickRule(form, "mp3", name);
                    Convert(form);
                    Select(form, name);
                    Call(form, "MenuTemplateDelete_Click", form, EventArgs.Empty);
                }
            }, ConfirmDeletes);

            Assert.Equal("8000", saved);
            Assert.Equal("8000", Probe(Path.Combine(output, "a.wav"), "stream=sample_rate"));
        }
    }
}
