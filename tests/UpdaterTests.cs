/*
 * Exercises the Updater form end to end by pressing its buttons and answering its dialogs, while a
 * Python script, dalteno_board.py, serves a serial port path and records what it receives. The
 * constructor starts the script on BoardPort before building the form, and Dispose closes the form
 * and stops the script. Press handles the modal message boxes and file dialog through a timer, and
 * Update chains the file choice, the port choice and the update button. StopBoard turns the
 * script's output into the hex of the blocks it accepted, so tests can compare it with Firmware.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorlaRia.Tests
{
    // Drives the real Updater form as a user would, against the DalteNo stand-in from stubs/ on a pseudo-terminal
    public class UpdaterTests : IDisposable
    {
        const string BoardPort = "/dev/ttyUSB9";
        // three blocks, each led by its two-byte length, with bytes a serial line could mangle
        const string Firmware = "0003AABBCC00040A0D11130001FF";
        /// <summary>
        /// SIGSTOP freezes the script so it stays silent, and SIGCONT resumes it.
        /// </summary>
        const int SIGTERM = 15, SIGCONT = 18, SIGSTOP = 19;

        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        Process board;
        Updater form;

        public UpdaterTests()
        {
            // The script starts before the form so that its port already exists when the form
            // builds its port list.
            board = StartBoard(BoardPort, 0);
            form = new Updater();
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            StopBoard(board);
        }

        // Start the stand-in on a port, answering CRC errors (or the given answer) to its first crcErrors blocks
        static Process StartBoard(string port, int crcErrors, string answer = "22")
        {
            // Removing any leftover path means the wait below ends only when this run's script
            // creates the port.
            File.Delete(port);
            Process started = Process.Start(new ProcessStartInfo("python3", "dalteno_board.py " + port + " " + crcErrors + " " + answer)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The loop polls every 50 ms and also ends if the script exits early, so a failed
            // start does not hang the test.
            while (!File.Exists(port) && !started.HasExited)
            {
                Thread.Sleep(50);
            }
            return started;
        }

        // Stop the stand-in and return the blocks it accepted, as hex text
        static string StopBoard(Process stopping)
        {
            // SIGTERM stays pending on a frozen script, and the SIGCONT that follows lets it act
            // on it, so ReadToEnd returns once the script exits.
            kill(stopping.Id, SIGTERM);
            kill(stopping.Id, SIGCONT);
            // Each non-empty output line contributes its second space-separated field, so lines
            // ending in AABB and CC give AABBCC.
            return string.Concat(stopping.StandardOutput.ReadToEnd().Split('\n').Where(line => line != "").Select(line => line.Split(' ')[1]));
        }

        static string WriteFile(string contents)
        {
            // A unique temporary name keeps tests from sharing firmware files.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dragon");
            File.WriteAllText(path, contents);
            return path;
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Walks depth-first, listing each control before its descendants, which lets dialog
            // windows outside the main form be searched.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        T Find<T>(string name) where T : Control
        {
            // The search includes nested controls and throws if no control has the name.
            return (T)form.Controls.Find(name, true)[0];
        }

        // Press a button of the form; the message boxes it shows are closed and their texts returned,
        // and a file dialog it opens is answered with the given file
        List<string> Press(string button, string file = null)
        {
            List<string> messages = new List<string>();
            // This timer ticks on the UI thread, and it keeps ticking inside the modal loops of
            // the boxes and dialogs that the click opens, so it must be started before the click.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (open.GetType().Name == "MessageBoxForm")
                    {
                        // The box's text is read through reflection because the box is closed here
                        // rather than by a user.
                        messages.Add((string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open));
                        open.Close();
                    }
                    else if (open.GetType().Name == "DialogForm")
                    {
                        // The empty combo box is taken to be the file name field, and clicking
                        // Open returns control to the button's handler.
                        All(open).First(box => box.GetType() == typeof(ComboBox) && box.Text == "").Text = file;
                        ((Button)All(open).First(control => control is Button && control.Text == "Open")).PerformClick();
                    }
                }
            };
            timer.Start();
            // PerformClick returns only after the handler and every modal window it opened have
            // finished.
            Find<Button>(button).PerformClick();
            timer.Stop();
            return messages;
        }

        // Choose the firmware and the stand-in's port, then press Update
        List<string> Update(string firmware)
        {
            Press("buttonBrowse", WriteFile(firmware));
            Find<ComboBox>("selectComPort").SelectedItem = BoardPort;
            return Press("buttoUpdate");
        }

        [Fact]
        public void StartListsThePortsWithTheFirstSelected()
        {
            Assert.Contains(BoardPort, Find<ComboBox>("selectComPort").Items.Cast<string>());
            Assert.Equal(0, Find<ComboBox>("selectComPort").SelectedIndex);
        }

        [Fact]
        public void RefreshListsANewlyAttachedPort()
        {
            Process attached = StartBoard("/dev/ttyUSB8", 0);
            try
            {
                Assert.DoesNotContain("/dev/ttyUSB8", Find<ComboBox>("selectComPort").Items.Cast<string>());
                Press("buttonRefreshComs");
                Assert.Contains("/dev/ttyUSB8", Find<ComboBox>("selectComPort").Items.Cast<string>());
            }
            finally
            {
                StopBoard(attached);
            }
        }

        [Fact]
        public void BrowseShowsTheChosenFile()
        {
            string path = WriteFile(Firmware);
            Press("buttonBrowse", path);
            Assert.Equal(path, Find<TextBox>("textBoxLoadedFile").Text);
        }

        [Fact]
        public void UpdateSendsEveryBlockToTheBoard()
        {
            Assert.Equal(new[] { "DalteNo successfully updated!\nOK to disconnect." }, Update(Firmware));
            // After a successful update the progress bar is back at zero.
            Assert.Equal(0, form.progressBarUpdate.Value);
            Assert.Equal(Firmware, StopBoard(board));
        }

        [Fact]
        public void UpdateChecksTheFileFirst()
        {
            Assert.Equal(new[] { "No firmware file selected!" }, Press("buttoUpdate"));
            // A trailing character after the last block makes the file fail the form's check.
            Assert.Equal(new[] { "File supplied not valid update file!" }, Update(Firmware + "0"));
        }

        [Theory]
        [InlineData(3, "22", "DalteNo successfully updated!\nOK to disconnect.", Firmware)]
        [InlineData(4, "22", "CRC Failed!", "")]
        [InlineData(1, "33", "Update Failed!\nUnexpected response from target", "")]
        public void UpdateResendsABlockUpToThreeTimesOnCrcErrorsAndStopsOnAnyOtherAnswer(int crcErrors, string answer, string message, string accepted)
        {
            // The default script is replaced by one set to this case's error count and answer.
            StopBoard(board);
            board = StartBoard(BoardPort, crcErrors, answer);
            Assert.Equal(new[] { message }, Update(Firmware));
            Assert.Equal(accepted, StopBoard(board));
        }

        [Fact]
        public void UpdateReportsABoardThatDoesNotAnswerAndAPortThatWillNotOpen()
        {
            // The frozen script keeps its port open but never replies.
            kill(board.Id, SIGSTOP);
            Assert.Equal(new[] { "Serial Error!\nNo response from target" }, Update(Firmware));
            StopBoard(board);
            // This press reuses the file and port left selected by the Update above. With the
            // script stopped, the port no longer opens, and only the prefix of the message is
            // checked.
            Assert.StartsWith("COM Error: ", Press("buttoUpdate").Single());
        }
    }
}
