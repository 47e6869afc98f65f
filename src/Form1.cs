/*
 * Converts dropped JPEG XR files to JPEG or OpenEXR. It decodes each file with WPF into 32-bit
 * float RGBA, writes that to a temporary binary file, and passes the file to a Python script run
 * inside a locally installed Blender. At construction the form finds blender.exe, writes the
 * conversion script next to the executable, and asks Blender for its OpenColorIO looks, which fill
 * the look list. A single dropped file is converted at once and Blender's output is shown. Several
 * files are converted one at a time under a ProgressDialog that can cancel between files. The EXR
 * checkbox, look and exposure are read at conversion time and sent to the script as command-line
 * arguments.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Threading.Tasks;

namespace jxr2jpg
{
    public partial class Form1 : Form
    {
        private TableLayoutPanel tlp;
        private Label label;
        private Label lookLabel;
        private Label exposureLabel;
        private ComboBox cbLooks;
        private NumericUpDown nudExposure;
        private CheckBox ckExr;

        private string exeDirPath;
        /// <summary>
        /// Intermediate file shared by every conversion: jxr2bin overwrites it and bin2output hands
        /// it to Blender. Conversions must therefore run one at a time, as both drop paths do.
        /// </summary>
        private string tempBinPath;
        /// <summary>
        /// Path of the generated conversion script; GenerateBin2Jpg sets it and must run before any
        /// conversion.
        /// </summary>
        private string bin2JpgPath;
        /// <summary>
        /// Stays null when FindBlender finds no install. FetchLooks then skips its query, and
        /// RunBlender throws, so each conversion fails with that message.
        /// </summary>
        private string blenderPath = null;
        /// <summary>
        /// FetchLooks always puts "None" first, which lets SetupGUI select index 0 even when
        /// Blender is absent.
        /// </summary>
        private List<string> lookNames = new List<string>();

        public Form1()
        {
            InitializeComponent();

            // The scripts and temp.bin are written beside the executable, so that folder has to be
            // writable.
            exeDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            tempBinPath = Path.Combine(exeDirPath, "temp.bin");

            // Order matters here: FetchLooks needs blenderPath from FindBlender, and SetupGUI
            // needs the filled lookNames for the combo box.
            FindBlender();
            GenerateBin2Jpg();
            FetchLooks();

            SetupGUI();
        }

        private void SetupGUI()
        {
            this.tlp = new TableLayoutPanel();
            this.label = new Label();
            this.lookLabel = new Label();
            this.exposureLabel = new Label();
            this.cbLooks = new ComboBox();
            this.nudExposure = new NumericUpDown();
            this.ckExr = new CheckBox();

            {
                // A fixed 220-pixel middle column between two 50% columns keeps the controls
                // centred at any window width.
                this.tlp.ColumnCount = 3;
                this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
                this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

                this.tlp.Controls.Add(this.label, 1, 1);

                this.tlp.Controls.Add(this.ckExr, 1, 2);

                this.tlp.Controls.Add(this.lookLabel, 1, 3);
                this.tlp.Controls.Add(this.cbLooks, 1, 4);

                this.tlp.Controls.Add(this.exposureLabel, 1, 5);
                this.tlp.Controls.Add(this.nudExposure, 1, 6);

                this.tlp.Dock = DockStyle.Fill;
                // Rows 0 and 7 split the spare height 50/50 to centre rows 1 to 6. Those rows hold
                // the prompt, the checkbox, and the look and exposure label/control pairs.
                this.tlp.RowCount = 8;
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));

                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

                this.tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            }

            {
                this.label.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                this.label.TextAlign = ContentAlignment.MiddleCenter;
                this.label.AutoSize = true;
                this.label.Location = new Point(70, 82);
                this.label.Size = new Size(94, 12);
                this.label.Text = "Drop jxr file here.";

                this.ckExr.Text = "To OpenEXR";
                this.ckExr.Checked = false;
                // The script's EXR branch ignores look and exposure, so those controls are
                // disabled while EXR output is chosen; the title follows the mode.
                this.ckExr.CheckedChanged += (s, e) => {
                    var isExrMode = this.ckExr.Checked;
                    this.Text = isExrMode ? "JXR to EXR" : "JXR to JPG";
                    lookLabel.Enabled = !isExrMode;
                    cbLooks.Enabled = !isExrMode;
                    exposureLabel.Enabled = !isExrMode;
                    nudExposure.Enabled = !isExrMode;
                };

                this.lookLabel.Anchor = AnchorStyles.Left;
                this.lookLabel.AutoSize = true;
                this.lookLabel.Text = "Look:";
                this.cbLooks.Items.Clear();
                this.cbLooks.Items.AddRange(lookNames.ToArray());
                this.cbLooks.SelectedIndex = 0;
                this.cbLooks.DropDownStyle = ComboBoxStyle.DropDownList;
                this.cbLooks.Dock = DockStyle.Fill;

                this.exposureLabel.Anchor = AnchorStyles.Left;
                this.exposureLabel.AutoSize = true;
                this.exposureLabel.Text = "Exposure:";
                // Sent to Blender's view exposure for JPEG output; steps of 0.1 between -99.9 and
                // 99.9, starting at -1.5.
                this.nudExposure.Minimum = -99.9m;
                this.nudExposure.Maximum = +99.9m;
                this.nudExposure.DecimalPlaces = 1;
                this.nudExposure.Increment = 0.1m;
                this.nudExposure.Value = -1.5m;
                this.nudExposure.Dock = DockStyle.Fill;
            }

            // Form
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(300, 250);
            this.Controls.Add(tlp);
            this.Text = "JXR to JPG";
            this.AllowDrop = true;
            this.DragEnter += new DragEventHandler(Form_DragEnter);
            this.DragDrop += new DragEventHandler(Form_DragDrop);
        }

        private void Form_DragEnter(object sender, DragEventArgs e)
        {
            // Any file drop is accepted at this stage; extensions are filtered on drop.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void Form_DragDrop(object sender, DragEventArgs e)
        {
            string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
            var targetFiles = new List<string>();

            foreach(string file in droppedFiles)
            {
                // The comparison ignores case, so "scan.JXR" is accepted; other files in the same
                // drop are skipped without a message.
                if (Path.GetExtension(file).Equals(".jxr", StringComparison.OrdinalIgnoreCase))
                {
                    targetFiles.Add(file);
                }
            }

            if (targetFiles.Count == 0)
            {
                MessageBox.Show("Jxr file not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A single file is converted directly, with its own message boxes and no progress
            // dialog.
            if (targetFiles.Count == 1)
            {
                Convert(targetFiles[0], single: true);
                return;
            }

            var progressDialog = new ProgressDialog(targetFiles.Count);
            progressDialog.Show(this);

            // The background task only sequences the batch. Each conversion runs on the UI thread
            // through Invoke, because Convert reads the form's controls.
            Task.Run(async () =>
            {
                int successCount = 0;
                var token = progressDialog.Token;

                foreach (var file in targetFiles)
                {
                    // successCount changes only inside these UI-thread callbacks, and Invoke waits
                    // for each one, so the final message counts every converted file.
                    this.Invoke((MethodInvoker)(() => {
                        if (Convert(file)) successCount++;
                        progressDialog.Increment();
                    }));

                    // The short pause lets the UI thread repaint and handle a Cancel click between
                    // files.
                    await Task.Delay(10);

                    // The token is checked only after a file completes, so the file in progress
                    // always finishes. The summary then shows the count so far against the full
                    // total.
                    if (token.IsCancellationRequested)
                        break;
                }

                this.Invoke((MethodInvoker)(() => {
                    progressDialog.Close();
                    MessageBox.Show($"Success files: {successCount} / {targetFiles.Count}", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            });

        }

        private bool Convert(string jxrPath, bool single = false)
        {
            try
            {
                // The decoder's Uri needs an absolute path, so the dropped path is resolved first.
                var fullPath = Path.GetFullPath(jxrPath);
                // The output goes beside the source with the extension swapped: shot.jxr becomes
                // shot.jpg, or shot.exr when the checkbox is ticked.
                var outputPath = Path.ChangeExtension(jxrPath, this.ckExr.Checked ? ".exr" : ".jpg");

                jxr2bin(fullPath, tempBinPath);

                var content = bin2output(tempBinPath, outputPath);

                // In single mode the user judges the result from Blender's output in the message
                // box, and true is returned once Blender has run.
                if (single)
                {
                    MessageBox.Show("Done: " + outputPath + "\r\n\r\n" + content, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                // Batch mode counts a success only when this line appears. The script's main
                // prints it only after the save returns without an exception.
                return content.Contains("Conversion process completed successfully.");

            }
            catch (Exception ex)
            {
                // Decode, file and missing-Blender exceptions all become a false result; only
                // single mode displays them.
                if (single)
                    MessageBox.Show("Failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        private void jxr2bin(string jxrPath, string binPath)
        {
            // OnLoad reads the whole image into memory during creation; only the first frame is
            // used.
            var decoder = new WmpBitmapDecoder(new Uri(jxrPath), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var src = decoder.Frames[0];

            // Whatever the source format, pixels become four 32-bit floats in R, G, B, A order,
            // the layout the script expects.
            var bmp = new FormatConvertedBitmap(src, PixelFormats.Rgba128Float, null, 0);

            var width = bmp.PixelWidth;
            var height = bmp.PixelHeight;

            // For a 2x1 image the stride is 32 and the buffer is 32 bytes, i.e. 8 floats.
            var stride = width * 16; // Rgba128Float = 4*4byte
            var pixelBytes = new byte[height * stride];
            bmp.CopyPixels(pixelBytes, stride, 0);

            // Layout: width and height as little-endian Int32, then height*width*4 float32 values
            // row by row from the top. For the 2x1 case that is 8 + 32 = 40 bytes. The script
            // checks exactly this size and flips the rows for Blender's bottom-up pixel buffer.
            using (var bw = new BinaryWriter(File.Open(binPath, FileMode.Create)))
            {
                bw.Write(width);
                bw.Write(height);

                // Each 4-byte group is read as one float and written back through BinaryWriter, so
                // the values keep the little-endian order the script reads.
                for (var i = 0; i < pixelBytes.Length; i += 4)
                {
                    bw.Write(BitConverter.ToSingle(pixelBytes, i));
                }
            }
        }

        private string RunBlender(string pyScriptPath, string args = null)
        {
            if (blenderPath == null) throw new Exception("blender.exe not found.");

            // Blender runs headless and executes the script. Everything after "--" is left to the
            // script, which parses only the part of sys.argv after that marker.
            string argument = $@"--background --python ""{pyScriptPath}""";
            if (args != null) argument = argument + " -- " + args;

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = blenderPath;
            psi.Arguments = argument;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.CreateNoWindow = true;

            using (Process process = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall Blender.
                // The script prints tracebacks to standard output, so failures show up in this
                // text; standard error is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string bin2output(string binPath, string outputPath)
        {
            // Look and exposure are sent even in EXR mode, where the script ignores them.
            var look = this.cbLooks.Items[this.cbLooks.SelectedIndex].ToString();
            var exposure = this.nudExposure.Value;
            // Invariant culture keeps the decimal point a period (-1.5, never -1,5), so the
            // script's float parser accepts it under any locale. Paths and the look are wrapped in
            // double quotes so spaces survive.
            string args = $"--input \"{binPath}\" --output \"{outputPath}\" --look \"{look}\" --exposure={exposure.ToString(CultureInfo.InvariantCulture)}";
            if (this.ckExr.Checked)
                args += " --exr";

            return RunBlender(bin2JpgPath, args);
        }

        private void FindBlender()
        {
            string blenderRootDirPath = @"C:\Program Files\Blender Foundation\";
            if (Directory.Exists(blenderRootDirPath))
            {
                // Each "Blender *" folder under the standard install location is checked in the
                // order GetDirectories returns, and the first one holding blender.exe wins.
                foreach (string dirPath in Directory.GetDirectories(blenderRootDirPath, "Blender *"))
                {
                    var blenderExePath = Path.Combine(dirPath, "blender.exe");
                    if (File.Exists(blenderExePath))
                    {
                        this.blenderPath = blenderExePath;
                        return;
                    }
                }
            }
            // Reached only when no install was found. The form still opens, with "None" as the
            // only look, and every conversion fails.
            MessageBox.Show("blender.exe not found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void GenerateBin2Jpg()
        {
            // Python script run inside Blender. It checks the header and data size, flips the rows
            // and loads the pixels as a Rec.2020 float image. It then saves either a quality-90
            // JPEG through the sRGB display with the Standard view plus the chosen look and
            // exposure, or a 32-bit RGBA OpenEXR in Linear Rec.2020 with the Raw view. It ends by
            // printing the success or failure line that Convert looks for.
            var script =
@"
import sys
import argparse
import struct
import os
import traceback

import bpy
import numpy as np


INPUT_COLOR_SPACE = 'Rec.2020'
LINEAR_COLOR_SPACE_FOR_EXR = 'Linear Rec.2020'
TARGET_DISPLAY_DEVICE_FOR_SRGB = 'sRGB'
TARGET_VIEW_TRANSFORM_FOR_SRGB = 'Standard'


def convert_bin_to_srgb_jpg(bin_filepath, output_filepath, look, exposure, exr_output):
    # 1. Read the .bin file
    with open(bin_filepath, 'rb') as f:
        width_bytes = f.read(4)
        height_bytes = f.read(4)

        if not width_bytes or len(width_bytes) < 4 or not height_bytes or len(height_bytes) < 4:
            raise RuntimeError(f'Could not read dimensions from {bin_filepath}. File might be too short or corrupt.')

        width = struct.unpack('<i', width_bytes)[0]
        height = struct.unpack('<i', height_bytes)[0]

        if width <= 0 or height <= 0:
            raise RuntimeError(f'Invalid dimensions read from file: {width}x{height}')

        print(f'Read dimensions: {width}x{height}')

        expected_pixel_data_bytes = width * height * 4 * 4
        pixel_data_bytes = f.read(expected_pixel_data_bytes)

        if len(pixel_data_bytes) != expected_pixel_data_bytes:
            raise RuntimeError('Unexpected pixel data size.')

        pixels_flat_original_order = np.frombuffer(pixel_data_bytes, dtype=np.float32)

        if pixels_flat_original_order.size != width * height * 4:
            raise RuntimeError('Pixel data size mismatch after numpy conversion.')

        # Reshape to (height, width, 4) to easily flip rows
        pixels_reshaped = pixels_flat_original_order.reshape((height, width, 4))
        # Flip along the first axis (rows/height)
        pixels_flipped_vertically = np.flip(pixels_reshaped, axis=0)
        # Flatten back for Blender
        pixels_to_set = pixels_flipped_vertically.ravel()

    # 2. Create a Blender image
    image_name = os.path.basename(bin_filepath) + '_srgb_conversion'

    if image_name in bpy.data.images:
        existing_image = bpy.data.images[image_name]
        bpy.data.images.remove(existing_image)

    blender_image = bpy.data.images.new(
        name=image_name,
        width=width,
        height=height,
        alpha=True,
        float_buffer=True
    )

    # 3. Set the input color space of the raw pixel data
    blender_image.colorspace_settings.name = INPUT_COLOR_SPACE

    print(f'Using input color space: {INPUT_COLOR_SPACE}')

    blender_image.pixels.foreach_set(pixels_to_set)
    blender_image.update()

    # 4. Configure scene for sRGB output and save
    scene = bpy.context.scene

    if exr_output:
        scene.render.image_settings.file_format = 'OPEN_EXR'
        scene.render.image_settings.color_depth = '32' # 32-bit float
        scene.render.image_settings.color_mode = 'RGBA' # EXR is typically RGBA or RGB
        scene.render.image_settings.color_management = 'OVERRIDE'
        scene.render.image_settings.linear_colorspace_settings.name = LINEAR_COLOR_SPACE_FOR_EXR

        # Set display/view transforms to neutral to avoid unwanted transformations
        # when outputting to a specified linear color space.
        scene.display_settings.display_device = 'Rec.2020'
        scene.view_settings.view_transform = 'Raw'

        print(f'Set scene display device to: {scene.display_settings.display_device}')
        print(f'Set scene view transform to: {scene.view_settings.view_transform}')
        print(f'Target Color Space: {LINEAR_COLOR_SPACE_FOR_EXR}')
        print(f'Configured for EXR output.')

    else:
        scene.render.image_settings.file_format = 'JPEG'
        scene.render.image_settings.quality = 90
        scene.render.image_settings.color_mode = 'RGB'
        scene.display_settings.display_device = TARGET_DISPLAY_DEVICE_FOR_SRGB
        scene.view_settings.view_transform = TARGET_VIEW_TRANSFORM_FOR_SRGB
        scene.view_settings.exposure = exposure
        scene.view_settings.look = look

        print(f'Set scene display device to: {scene.display_settings.display_device}')
        print(f'Set scene view transform to: {scene.view_settings.view_transform}')
        print(f'This combination will result in an sRGB output for the JPG.')

    output_dir = os.path.dirname(output_filepath)
    os.makedirs(output_dir, exist_ok=True)

    blender_image.save_render(filepath=output_filepath, scene=scene)
    print(f'Successfully converted and saved to {output_filepath}')


def main():
    parser = argparse.ArgumentParser(description='Convert .bin (float32 RGBA) to sRGB JPG using Blender.')
    parser.add_argument('--input', '-i', type=str, required=True, help='Path to the input .bin file.')
    parser.add_argument('--output', '-o', type=str, required=True, help='Path to save the output .jpg file.')
    parser.add_argument('--look', '-l', type=str, required=True, help='Look name.')
    parser.add_argument('--exposure', '-e', type=float, required=True, help='Exposure.')
    parser.add_argument('--exr', action='store_true', help='Output as EXR in Linear Rec.2020 color space. If not set, outputs JPG in sRGB.')

    try:
        argv = sys.argv[sys.argv.index('--') + 1:]
        args = parser.parse_args(argv)
        print(f'Input BIN file: {args.input}')
        print(f'Output JPG file: {args.output}')
        if args.exr:
            print(f'Output EXR file: {args.output}')
        else:
            print(f'Output JPG file: {args.output}')
        print(f'Look: {args.look}')
        print(f'Exposure: {args.exposure}')
        convert_bin_to_srgb_jpg(args.input, args.output, args.look, args.exposure, args.exr)
        print('Conversion process completed successfully.')
        return
    except:
        traceback.print_exc(file=sys.stdout)
        print('Conversion process failed.')


if __name__ == '__main__':
    main()
";
            // Written on every start, so edits to the file on disk do not last.
            this.bin2JpgPath = Path.Combine(this.exeDirPath, "bin2jpg.py");
            File.WriteAllText(bin2JpgPath, script);
        }

        private void FetchLooks()
        {
            this.lookNames.Clear();
            this.lookNames.Add("None");
            if (this.blenderPath == null)
                return;

            // Asks Blender's bundled OpenColorIO for the current config's look names and prints
            // each on its own line. The "LOOK: " prefix separates them from Blender's other
            // output.
            var script =
@"
import PyOpenColorIO as ocio
for look in ocio.GetCurrentConfig().getLookNames():
    print(f'LOOK: {look}')
";
            var scriptPath = Path.Combine(this.exeDirPath, "dump_looks.py");
            File.WriteAllText(scriptPath, script);

            var content = RunBlender(scriptPath);
            // Split on '\n' only; the Trim below removes the '\r' that Windows line endings leave
            // behind.
            foreach (var line in content.Split('\n'))
            {
                // Prefixed lines that contain " - " are skipped.
                if (line.StartsWith("LOOK: ") && !line.Contains(" - "))
                {
                    // For example "LOOK: Foo\r" becomes "Foo".
                    this.lookNames.Add(line.Trim().Replace("LOOK: ", ""));
                }
            }
        }
    }
}
