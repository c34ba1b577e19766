using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AutoClickerApp;
using Xunit;

namespace Tests
{
    public class WindowTests
    {
        [Fact]
        public void StartWithRefusedSavedKeyOpensActivationAndClosingEndsProgram()
        {
            Directory.CreateDirectory(LicenseStorage.ConfigDirPath);
            File.WriteAllLines(LicenseStorage.ConfigFilePath, new[] { "DarkMode=0", "LicenseKey=XYZ-123" });
            var seen = new List<Form>();
            string keyShown = null, reasonShown = null;
            bool darkShown = true;
            EventHandler onIdle = delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    seen.Add(f);
                    var activation = f as ActivationForm;
                    if (activation != null)
                    {
                        keyShown = String.Join("|", activation.Controls.OfType<TextBox>().Select(t => t.Text));
                        reasonShown = String.Join("|", activation.Controls.OfType<Label>().Select(l => l.Text));
                        darkShown = activation.IsDarkMode;
                    }
                    f.Close();
                }
            };
            Application.Idle += onIdle;
            try
            {
                typeof(ActivationForm).Assembly.GetType("AutoClickerApp.Program")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                Application.Idle -= onIdle;
            }

            Assert.IsType<ActivationForm>(Assert.Single(seen.Distinct()));
            Assert.Contains("XYZ-123", keyShown);
            Assert.Contains(LicenseSystem.GetMachineHwid(), keyShown);
            Assert.Contains("Formato de key inválido. A key deve começar com 'NPA-'.", reasonShown);
            Assert.False(darkShown);
        }

        [Fact]
        public void ActivateShowsRefusalAndThemeSwitches()
        {
            using (var form = new ActivationForm(LicenseSystem.GetMachineHwid(), "", null, true, false))
            {
                form.Show();
                Button activate = form.Controls.OfType<Button>().Single(b => b.Text == "Ativar");
                Assert.Same(activate, form.AcceptButton);
                TextBox keyBox = form.Controls.OfType<TextBox>().Single(t => !t.ReadOnly);

                activate.PerformClick();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Cole a sua key para continuar.");
                Assert.Null(form.ValidatedLicense);
                Assert.True(form.Visible);

                keyBox.Text = "QUJDREVG";
                activate.PerformClick();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Formato de key inválido. A key deve começar com 'NPA-'.");
                Assert.True(form.Visible);

                Assert.True(form.IsDarkMode);
                form.Controls.OfType<CheckBox>().Single().Checked = false;
                Assert.False(form.IsDarkMode);
            }
        }

        [Fact]
        public void MainWindowShowsStatusAndClicksOnlyAwayFromItself()
        {
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("USER32_STANDIN_LOG", log);
            using (var form = new MainForm(LicenseTests.Lifetime(false)))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(0, 0);
                form.Show();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Key Vitalícia");
                form.Controls.OfType<NumericUpDown>().Single().Value = 20;
                Button toggle = form.Controls.OfType<Button>().Single();

                Cursor.Position = new Point(form.Right + 50, form.Bottom + 50);
                toggle.PerformClick();
                Assert.Equal("Parar", toggle.Text);
                Pump(500);
                toggle.PerformClick();
                Assert.Equal("Iniciar", toggle.Text);
                string[] clicks = File.ReadAllLines(log);
                Assert.True(clicks.Length >= 4, "cliques: " + clicks.Length);
                Assert.Contains("flags=0x0002", clicks[0]);
                Assert.Contains("flags=0x0004", clicks[1]);
                Pump(200);
                Assert.Equal(clicks.Length, File.ReadAllLines(log).Length);

                Cursor.Position = new Point(form.Left + form.Width / 2, form.Top + form.Height / 2);
                toggle.PerformClick();
                Pump(300);
                toggle.PerformClick();
                Assert.Equal(clicks.Length, File.ReadAllLines(log).Length);
            }
        }

        private static void Pump(int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
