/*
 * Flashes firmware onto a serial-attached target from a small Windows form. The constructor builds
 * the controls and fills the port list, the Browse handler stores a chosen file path, and the
 * Update handler does the whole transfer inside the click. That handler decodes the file's hex
 * text into bytes, raises DTR while opening the port at 9600 baud, sends an entry command, then
 * walks the bytes as length-prefixed blocks and waits for one response byte after each. An OK byte
 * advances and moves the progress bar, a CRC byte resends the same block up to three times, and
 * anything else or a timeout ends the update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;

namespace TorlaRia
{
    /// <summary>
    /// State for one update lives in locals of the click handler; only the port selection, the
    /// dialog's file name and the progress bar are shared between handlers.
    /// </summary>
    public class Updater : Form
    {
        /// <summary>
        /// Filling the list after InitializeComponent replaces the designer's placeholder "--"
        /// entry, since updateComList clears the items first.
        /// </summary>
        public Updater()
        {
            // Initialise the Windows Form
            InitializeComponent();

            // Populate the Serial Port (COM etc) dropbox
            updateComList();
        }

        // When the serial rescan button is clicked lets refresh the available ports for selection
        private void buttonRefreshComs_Click(object sender, EventArgs e)
        {
            updateComList();
        }

        // This fires when the Firmware Browser button is clicked. We's show a .dragon file dialog and set the path in a region of the form
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            // The dialog's result is not checked; the text box shows whatever FileName holds
            // afterwards, and the Update handler reads FileName again rather than this text box.
            openFileFirmware.ShowDialog();

            // is there actually and file?
            if (openFileFirmware.FileName != "")
            {
                textBoxLoadedFile.Text = openFileFirmware.FileName;
            }
        }

        /// <summary>
        /// Rebuilds the dropdown from the system's port names. With no ports the list stays empty,
        /// so SelectedItem is null and the Update handler refuses to start until Refresh finds one.
        /// </summary>
        private void  updateComList()
        {
            // Obtain all the COM ports on the system
            string[] ports = SerialPort.GetPortNames();

            // clear all entires from the selection dropdown
            selectComPort.Items.Clear();

            // Do we have any ports?
            if (ports.Length == 0)
            {
                MessageBox.Show("No COM ports found.\nPlease attach the DalteNo TTL cable and press \"Refresh\" again");
            }
            else
            {
                foreach (string port in ports)
                {
                    // push each port into the dropdown
                    selectComPort.Items.Add(port);
                }
                // set the first as default
                if (selectComPort.Items.Count > 0)
                {
                    selectComPort.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Runs the whole transfer synchronously inside the click, blocking on Sleep and serial
        /// reads, and returns early with a message at each failure.
        /// </summary>
        private void buttoUpdate_Click(object sender, EventArgs e)
        {
            // currentpage is a byte offset into allBytes, not a page number; bytesSent counts
            // acknowledged bytes including each block's two-byte header; failCount counts
            // consecutive CRC failures of the current block.
            long fileLength = 0; int blockLength = 0; int currentpage=0; int failCount = 0; int bytesSent = 0;
            byte[] allBytes;
            string comPortName;
            BootloaderResponse targetResponse;

            // Do we have a filename?
            if (openFileFirmware.FileName == "")
            {
                MessageBox.Show("No firmware file selected!");
                return;
            }

            // Double check that the file exists and hasn't been deleted since we loaded its path
            if(!File.Exists(openFileFirmware.FileName))
            {
                MessageBox.Show("Firmware file not available or has been deleted!");
                return;
            }

            // Are any ports selected
            comPortName=(string)selectComPort.SelectedItem;
            // Null here means the dropdown is empty, because it is a drop-down list and
            // updateComList selects the first port whenever any exist.
            if(comPortName==null)
            {
                MessageBox.Show("Please select a COM port!");
                return;
            }

            // Open a port
            SerialPort comPort = new SerialPort(comPortName, 9600);
            // Each response read waits up to 4000 ms; the resulting TimeoutException lands in the
            // catch around Write and ReadByte.
            comPort.ReadTimeout = 4000;

            // open the file (firmware)
            Stream fileStream=openFileFirmware.OpenFile();
            BinaryReader binReader = new BinaryReader(fileStream);

            // Sanity check that the number of bytes is even...
            if (fileStream.Length % 2 > 0)
            {
                MessageBox.Show("File supplied not valid update file!");
                return;
            }
            else
            {
                // fileLength is half the file's size, which is the decoded byte count when the
                // file holds only hex digit pairs, e.g. a 2064-byte file gives 1032.
                fileLength=fileStream.Length / 2;
            }

            // Read the file contents
            string contents = File.ReadAllText(openFileFirmware.FileName);
            try
            {
                // An odd character count throws inside the converter and is reported as an invalid
                // file.
                allBytes = stringToByteArrayFastest(contents);
            }
            catch(Exception)
            {
                MessageBox.Show("File supplied not valid update file!");
                return;
            }

            // Enable DTR to reset DalteNo ...
            comPort.DtrEnable = true;

            // Open Serial Port
            try
            {
                // DTR is raised as the port opens and dropped right after; the 110 ms pause then
                // separates that pulse from the <BL_ENTER> write.
                comPort.Open();
            }
            catch(Exception comError)
            {
                MessageBox.Show("COM Error: " + comError.Message);
                return;
            }

            // Disable DTR
            comPort.DtrEnable = false;

            // give 110mS delay
            Thread.Sleep(110);

            // Tell bootloader I am the updater, I'm here!
            comPort.Write("<BL_ENTER>");

            //  sleep 100mS
            Thread.Sleep(100);

            // iterate over the blocks of the file, one bootloader page at a time
            while (currentpage < fileLength)
            {
                // Read the length of the next block from its first two bytes and include those two bytes
                blockLength = (allBytes[currentpage] << 8 | allBytes[currentpage + 1]) + 2;

                // Discard any serial waiting in the rx buffer
                comPort.DiscardInBuffer();

                // Send the next block...
                try
                {
                    // Each block goes out with its header: the first two bytes give the payload
                    // length big-endian, so 0x01 0x00 at currentpage sends 256 + 2 = 258 bytes and
                    // the next block starts 258 bytes later.
                    comPort.Write(allBytes, currentpage, blockLength);
                    // The reply is one byte cast to BootloaderResponse; any value other than 0x11
                    // or 0x22 falls to the default case.
                    targetResponse = (BootloaderResponse)comPort.ReadByte();
                }
                catch(Exception)
                {
                    MessageBox.Show("Serial Error!\nNo response from target");
                    comPort.Close();
                    return;
                }

                switch (targetResponse)
                {
                    case BootloaderResponse.OK: // i.e. 'OK'
                        bytesSent = bytesSent + blockLength;
                        failCount=0;
                        // Progress is a percentage of the decoded length, e.g. 258 acknowledged
                        // bytes of 1032 gives 25.
                        int progress = (int)((float)bytesSent / fileLength * 100d);
                        progressBarUpdate.Value = progress;
                        break;

                    // failCount is pre-incremented, so failures 1 to 3 resend and the fourth in a
                    // row aborts; an OK resets it. Stepping currentpage back by blockLength
                    // cancels the advance after the switch, so the same offset is sent again.
                    case BootloaderResponse.CRCError: // i.e. 'CRC Fail'
                        // Retry up to 3 times
                        if (++failCount < 4)
                        {
                            // step back so the same block is sent again
                            currentpage = currentpage - blockLength;
                        }
                        else // leave the update
                        {
                            updateFailed("CRC Failed!");
                            comPort.Close();
                            return;
                        }
                        break;

                    default: // any other answer, leave the update
                        updateFailed("Update Failed!\nUnexpected response from target");
                        comPort.Close();
                        return;
                }

                // move on to the next block
                currentpage = currentpage + blockLength;
            }
            // Reached only when currentpage has reached or passed fileLength without an abort.
            comPort.Close();
            updateSuccess();
        }

        /// <summary>
        /// Shows a full bar while the success message is open, then empties it for the next update.
        /// </summary>
        private void updateSuccess()
        {
            progressBarUpdate.Value = 100;
            MessageBox.Show("DalteNo successfully updated!\nOK to disconnect.");
            progressBarUpdate.Value = 0;
        }
        /// <summary>
        /// Shows the error and empties the bar; closing the port is left to the caller.
        /// </summary>
        private void updateFailed(string message)
        {
            MessageBox.Show(message);
            progressBarUpdate.Value = 0;
        }

        /// <summary>
        /// Turns each pair of hex characters into one byte, high digit first, e.g. "3F" becomes (3
        /// &lt;&lt; 4) + 15 = 63. The array is half the string's length, and an odd length throws.
        /// </summary>
        private byte[] stringToByteArrayFastest(string hex)
        {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Subtracts 48 from codes below 58 ('0' to '9') and 55 from the rest, so 'A' (65) becomes
        /// 10 and 'F' (70) becomes 15.
        /// </summary>
        public int GetHexVal(char hex)
        {
            int val = hex;
            //For uppercase A-F letters:
            return val - (val < 58 ? 48 : 55);
        }


        /// <summary>
        /// Reads until the target character directly follows the marker character, or is the first
        /// character read, e.g. with marker '*' and target 'A' the input x*A returns true on the
        /// 'A'. Elapsed time is checked only between reads, and each ReadChar can itself block for
        /// the port's ReadTimeout.
        /// </summary>
        static bool WaitForCharacter(SerialPort comPort, char character, bool hasNewLine = true, char preCharacter = '*', int timeout = 2000)
        {
            DateTime timeoutBegin = DateTime.Now;
            // This four-argument TimeSpan constructor takes days, hours, minutes and seconds, so
            // timeout is counted in seconds here.
            TimeSpan timeoutTimeSpan = new TimeSpan(0, 0, 0, timeout);
            char data = (char)comPort.ReadChar();
            while (data != character)
            {
                // First finds the preCharacter...
                while (data != preCharacter)
                {
                    if (DateTime.Now - timeoutBegin > timeoutTimeSpan) return false;
                    data = (char)comPort.ReadChar();
                }
                if (DateTime.Now - timeoutBegin > timeoutTimeSpan) return false;
                data = (char)comPort.ReadChar();
            }
            // When at least two bytes are still waiting, the rest of the line is consumed so the
            // next read starts after it.
            if (hasNewLine && comPort.BytesToRead >= 2) comPort.ReadLine();
            return true;
        }



        // Below is just autogenerated Windows stuff
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The container holds serialPort1, since that component was created with it.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.selectComPort = new System.Windows.Forms.ComboBox();
            this.buttoUpdate = new System.Windows.Forms.Button();
            this.openFileFirmware = new System.Windows.Forms.OpenFileDialog();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonRefreshComs = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.textBoxLoadedFile = new System.Windows.Forms.TextBox();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.progressBarUpdate = new System.Windows.Forms.ProgressBar();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            // 
            // selectComPort
            // 
            this.selectComPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.selectComPort.FormattingEnabled = true;
            this.selectComPort.Items.AddRange(new object[] {
            "--"});
            this.selectComPort.Location = new System.Drawing.Point(6, 19);
            this.selectComPort.Name = "selectComPort";
            this.selectComPort.Size = new System.Drawing.Size(73, 21);
            this.selectComPort.TabIndex = 0;
            // 
            // buttoUpdate
            // 
            this.buttoUpdate.Location = new System.Drawing.Point(6, 19);
            this.buttoUpdate.Name = "buttoUpdate";
            this.buttoUpdate.Size = new System.Drawing.Size(250, 75);
            this.buttoUpdate.TabIndex = 1;
            this.buttoUpdate.Text = "Update DalteNo";
            this.buttoUpdate.UseVisualStyleBackColor = true;
            this.buttoUpdate.Click += new System.EventHandler(this.buttoUpdate_Click);
            // 
            // openFileFirmware
            // 
            this.openFileFirmware.Filter = "DalteNo FW Files|*.dragon";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonRefreshComs);
            this.groupBox1.Controls.Add(this.selectComPort);
            this.groupBox1.Location = new System.Drawing.Point(10, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(262, 51);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Select COM Port";
            // 
            // buttonRefreshComs
            // 
            this.buttonRefreshComs.Location = new System.Drawing.Point(85, 17);
            this.buttonRefreshComs.Name = "buttonRefreshComs";
            this.buttonRefreshComs.Size = new System.Drawing.Size(171, 23);
            this.buttonRefreshComs.TabIndex = 1;
            this.buttonRefreshComs.Text = "Refresh";
            this.buttonRefreshComs.UseVisualStyleBackColor = true;
            this.buttonRefreshComs.Click += new System.EventHandler(this.buttonRefreshComs_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.textBoxLoadedFile);
            this.groupBox2.Controls.Add(this.buttonBrowse);
            this.groupBox2.Location = new System.Drawing.Point(10, 69);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(262, 111);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Select Firmware File";
            // 
            // textBoxLoadedFile
            // 
            this.textBoxLoadedFile.Location = new System.Drawing.Point(7, 50);
            this.textBoxLoadedFile.Multiline = true;
            this.textBoxLoadedFile.Name = "textBoxLoadedFile";
            this.textBoxLoadedFile.ReadOnly = true;
            this.textBoxLoadedFile.Size = new System.Drawing.Size(249, 55);
            this.textBoxLoadedFile.TabIndex = 1;
            this.textBoxLoadedFile.Text = "No File Loaded... Click \"Browse\"";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(7, 20);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(249, 23);
            this.buttonBrowse.TabIndex = 0;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.buttoUpdate);
            this.groupBox3.Location = new System.Drawing.Point(10, 186);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(262, 100);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Update!";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.progressBarUpdate);
            this.groupBox4.Location = new System.Drawing.Point(10, 292);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(256, 49);
            this.groupBox4.TabIndex = 5;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Update Progress";
            // 
            // progressBarUpdate
            // 
            this.progressBarUpdate.Location = new System.Drawing.Point(6, 19);
            this.progressBarUpdate.Name = "progressBarUpdate";
            this.progressBarUpdate.Size = new System.Drawing.Size(244, 23);
            this.progressBarUpdate.TabIndex = 0;
            // 
            // Updater
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 345);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "Updater";
            this.Text = "DalteNo Updater V1";
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ComboBox selectComPort;
        private System.Windows.Forms.Button buttoUpdate;
        private System.Windows.Forms.OpenFileDialog openFileFirmware;
        /// <summary>
        /// The transfer does not touch this component; it builds its own SerialPort from the
        /// selected port name.
        /// </summary>
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonRefreshComs;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button buttonBrowse;
        private System.Windows.Forms.TextBox textBoxLoadedFile;
        private System.Windows.Forms.GroupBox groupBox4;
        /// <summary>
        /// Left at the default 0 to 100 range, matching the percentage the Update handler writes.
        /// </summary>
        public System.Windows.Forms.ProgressBar progressBarUpdate;
    }

    /// <summary>
    /// The bootloader's single-byte replies after each block: 0x11 accepts it and 0x22 reports a
    /// CRC mismatch.
    /// </summary>
    internal enum BootloaderResponse : int { OK = 0x11, CRCError = 0x22 };
}
