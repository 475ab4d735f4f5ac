//referanslar
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace cyredex {
    /// <summary>
    /// Dialog that decodes an encoded signature string into pen strokes and draws them, with the
    /// approval characters, into a bitmap shown in pictureBox1; the same bitmap is what the save
    /// methods write to disk.
    /// </summary>
    internal class DlgShowSignature : Form{
        private System.ComponentModel.IContainer components;
        private Button btnClose;
        private PictureBox pictureBox1;

        //class variables
        String signature;
        string approval="";
        /// <summary>
        /// Each entry marks a character position that is stripped from the signature by
        /// getRawSignature and collected by getApproval; both loops read exactly these 12 entries.
        /// </summary>
        int[] primes = new int[] {1,3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 };

        Graphics g;
        Pen pen;
        Bitmap bitmap;

        /// <summary>
        /// Bounding box of the decoded points, widened by 30 on every side after decoding; scaleX
        /// and scaleY map it onto the picture box.
        /// </summary>
        int xMax;
        int xMin;
        int yMax;
        int yMin;

        /// <summary>
        /// Parallel point arrays filled by getValuesFromSignature and read by draw; only the first
        /// numPoints entries are meaningful, and -11/-11 entries split strokes.
        /// </summary>
        int[] x;
        int[] y;
        int numPoints;

        internal DlgShowSignature(String signature) {

            InitializeComponent();
            this.signature = signature;

        }

        ///<summary>Shows the signature as an image.</summary>
        internal void showImage() {

            // Decodes and redraws from scratch on every call, so repeated calls rebuild the bitmap
            // rather than reuse it.
            showImage(this.signature);
            pictureBox1.Image = bitmap;
            pictureBox1.Refresh();
        }

        ///<summary>Save image format like as Jpeg format.</summary>
        ///<param name="fileName">Save location and name.</param>
        internal void saveAsJPG(String fileName) {

            // Rendering first guarantees pictureBox1.Image holds a freshly drawn bitmap before it
            // is written out.
            showImage();
            pictureBox1.Image.Save(fileName, ImageFormat.Jpeg);
        }

        ///<summary>Save image format like as Bmp format.</summary>
        ///<param name="fileName">Save location and name.</param>
        internal void saveAsBMP(String fileName) {

            showImage();
            pictureBox1.Image.Save(fileName, ImageFormat.Bmp);
        }

        private void DlgShowSignature_Load(Object sender, EventArgs e) {

            showImage(this.signature);
            pictureBox1.Image = bitmap;
            pictureBox1.Refresh();
            // Load repeats the decode and draw so the dialog shows the signature as soon as it
            // opens.
            Icon = CIPUtils.getIcon();
        }
        //picturebox'a göre x ekseninin scale'ını belirliyor
        private int scaleX(int x) {

            // Maps xMin to 0 and xMax to the box width, so the padded bounds fill the whole width.
            double scaled = pictureBox1.Width * (x - xMin) / (xMax - xMin);
            return Decimal.ToInt16(new Decimal(Math.Round(scaled)));
        }
        //picturebox'a göre y ekseninin scale'ını belirliyor
        private int scaleY(int y) {

            // Same mapping on the vertical axis; draw subtracts the result from the height, so
            // larger y values appear higher in the image.
            return Decimal.ToInt16(new Decimal(Math.Round(((double)(pictureBox1.Height * (y - yMin) / (yMax - yMin))))));

        }
        //signature'dan onaysız imzayı alıyor
        private String getRawSignature(String signature) {

            String rawSignature = signature;

            // Removals shift later characters left, so pass i removes original index
            // primes[i]+i-1: pass 0 removes index 0, pass 1 original index 3, pass 2 original
            // index 6. When the string is already too short, its last character goes instead, so
            // 12 characters are always removed.
            for (int i = 0; i < 12; i++) {

                if (rawSignature.Length > primes[i])

                    rawSignature = rawSignature.Remove(primes[i] - 1, 1);

                else
                    rawSignature = rawSignature.Remove(rawSignature.Length - 1, 1);


            }

            return rawSignature;


        }

        //Hex'den decimal value'ye convert ediliyor.
        private int hexToDecimal(String hex) {

            return Int32.Parse(hex, System.Globalization.NumberStyles.HexNumber);
        }

        private String getApproval(String signature) {

            String approvalText = "";

            for (int i = 0; i < 12; i++) {

                // Reads the same original positions that getRawSignature removes (0, 3, 6, 9, 14
                // and so on); positions past the end are skipped, so the result can be shorter
                // than 12 characters.
                if (signature.Length > (primes[i] + (i - 1)))
                    approvalText += signature[(primes[i] + (i - 1))];


            }
            return approvalText;


        }

        /// <summary>
        /// Fills x and y with points, using -11/-11 as the pen-up marker. Stored coordinates are
        /// never negative, so the marker cannot collide with a real point. The arrays are sized by
        /// the signature, which is longer than its raw part, with room for the leading marker.
        /// </summary>
        private void getValuesFromSignature() {

            int[] signatureByte = new int[this.signature.Length + 1];
            x = new int[this.signature.Length + 1];
            y = new int[this.signature.Length + 1];

            int r, t1, t2, t3;

            short s;
            short a;

            String rawSignature = getRawSignature(this.signature);
            // Approval is taken from the full signature, not the raw one, because its positions
            // refer to the unstripped string.
            this.approval = getApproval(signature);

            // Starting extremes that any decoded coordinate replaces on the first comparison.
            xMax = -1000000;
            yMax = xMax;
            xMin = 1000000;
            yMin = xMin;

            int pointX = 0, pointY = 0, rawSignatureLength;

            rawSignatureLength = rawSignature.Length;

            for (int i = 0; i < rawSignatureLength; i++) {

                signatureByte[i] = (byte)rawSignature[i];

            }

            numPoints = 0;

            // A marker always occupies slot 0, so draw begins reading at slot 1.
            x[numPoints] = -11;
            y[numPoints] = -11;
            numPoints++;

            for (r = 0; r < rawSignatureLength; r++) {

                // A 0x70 byte ends a stroke: it stores a marker and resets the running position so
                // the next relative step starts from 0,0.
                if (signatureByte[r] == hexToDecimal("70")) {

                    x[numPoints] = -11;
                    y[numPoints] = -11;

                    numPoints++;
                    pointX = 0;
                    pointY = 0;

                }
                else if ((signatureByte[r] >= hexToDecimal("60")) && (signatureByte[r] < hexToDecimal("70"))) {

                    // Absolute point in four bytes. Example 0x61,0x21,0x22,0x29: x = 0 | 1<<3 |
                    // (9&0x38)>>3 = 9; y = (1&3)<<9 | 2<<3 | 9&7 = 529.
                    t1 = (signatureByte[r] - hexToDecimal("60"));
                    t1 = t1 & hexToDecimal("0C");
                    t1 = t1 << 7;

                    t2 = (signatureByte[r + 1] - hexToDecimal("20"));
                    t2 = t2 << 3;

                    t3 = (signatureByte[r + 3] - hexToDecimal("20"));
                    t3 = t3 & hexToDecimal("38");
                    t3 = t3 >> 3;

                    pointX = (t1 | t2 | t3);

                    t1 = (signatureByte[r] - hexToDecimal("60"));
                    t1 = t1 & hexToDecimal("03");
                    t1 = t1 << 9;

                    t2 = (signatureByte[r + 2] - hexToDecimal("20"));
                    t2 = t2 << 3;

                    t3 = (signatureByte[r + 3] - hexToDecimal("20"));
                    t3 = t3 & hexToDecimal("07");

                    pointY = (t1 | t2 | t3);

                    // Together with the loop's own increment this consumes the four bytes of the
                    // point.
                    r += 3;

                    x[numPoints] = pointX;
                    y[numPoints] = pointY;

                    numPoints++;

                    if (pointX > xMax) {
                        xMax = pointX;
                    }
                    if (pointX < xMin) {
                        xMin = pointX;
                    }
                    if (pointY > yMax) {
                        yMax = pointY;
                    }
                    if (pointY < yMin) {
                        yMin = pointY;
                    }

                } else {

                    // Relative step in three bytes: dx comes from byte r and bits 3 to 5 of byte
                    // r+2, dy from byte r+1 and the low three bits of byte r+2.
                    t1 = (signatureByte[r] - hexToDecimal("20"));
                    t1 = t1 << 3;

                    t2 = (signatureByte[r + 2] - hexToDecimal("20"));
                    t2 = t2 & hexToDecimal("38");
                    t2 = t2 >> 3;

                    s = (short)(t1 | t2);
                    // Shifting left then right by 7 sign-extends a 9-bit value: 0 to 255 stay as
                    // they are, while 0x1FF (511) becomes -1.
                    s = (short)(s << 7);
                    s = (short)(s >> 7);


                    r++;

                    t1 = (signatureByte[r] - hexToDecimal("20"));
                    t1 = t1 << 3;

                    t2 = (signatureByte[r + 1] - hexToDecimal("20"));
                    t2 = t2 & hexToDecimal("07");

                    a = (short)(t1 | t2);
                    a = (short)(a << 7);
                    a = (short)(a >> 7);


                    r++;

                    // The running position accumulates even when the point is not stored, so later
                    // steps stay relative to it.
                    pointX += s;
                    pointY += a;

                    // Points with a negative coordinate are skipped, which keeps stored
                    // coordinates off the -11 marker value.
                    if ((pointX >= 0) && (pointY >= 0)) {

                        x[numPoints] = pointX;
                        y[numPoints] = pointY;
                        numPoints++;

                        if (pointX > xMax) {
                            xMax = pointX;
                        }
                        if (pointX < xMin) {
                            xMin = pointX;
                        }
                        if (pointY > yMax) {
                            yMax = pointY;
                        }
                        if (pointY < yMin) {
                            yMin = pointY;
                        }
                    }

                }
            }

            // Padding the bounds keeps the outermost strokes 30 units inside the image edges after
            // scaling.
            xMin -= 30;
            yMin -= 30;
            xMax += 30;
            yMax += 30;

        }

        private void showImage(String signature) {

            // Decoding must run before draw, because draw reads x, y, numPoints, the bounds and
            // approval. The signature decoded is the one stored by the constructor.
            getValuesFromSignature();
            draw();

        }

        private void button1_Click(object sender, EventArgs e) {

        }

        //imzayı resim olarak oluşturan fonksiyon
        private void draw() {

            pen=new Pen(Color.Blue, 2);
            // Each call allocates a new bitmap the size of the picture box and clears it to white,
            // so earlier drawings never carry over.
            bitmap = new Bitmap(pictureBox1.Width, pictureBox1.Height);
            g = Graphics.FromImage(bitmap);
            g.Clear(Color.White);

            if (x!=null && numPoints > 1 && pen != null) {

                int x_1, y_1;

                x_1 = scaleX(x[1]);
                // The first stored point becomes the pen position; the vertical coordinate is
                // flipped so larger y values are drawn higher.
                y_1 = pictureBox1.Height - scaleY(y[1]);

                // Starts at 1, so a marker stored first restarts the stroke as any later one does.
                for (int i = 1; i < numPoints; i++) {
                    if (x[i] == -11 && y[i] == -11) {

                        if (i < numPoints) {

                            // At a marker the pen position jumps to the next point without
                            // drawing, which leaves a gap between strokes.
                            x_1 = scaleX(x[i + 1]);
                            y_1 = pictureBox1.Height - scaleY(y[i + 1]);

                        }

                    }
                    else {

                        // Each ordinary point gets a line from the previous pen position, then
                        // becomes the new pen position.
                        g.DrawLine(pen, x_1, y_1, scaleX(x[i]), pictureBox1.Height - scaleY(y[i]));

                        x_1 = scaleX(x[i]);
                        y_1 = pictureBox1.Height - scaleY(y[i]);


                    }

                }

                // The approval text is drawn near the bottom-left corner, 50 pixels from the left
                // and bottom edges.
                g.DrawString(approval, new Font(FontFamily.GenericSansSerif, 18), new SolidBrush(Color.Blue), 50, pictureBox1.Height - 50);

                g.Save();

            }
        }

        private void button1_Click_1(object sender, EventArgs e) {

        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// btnClose has DialogResult.OK, so clicking it closes the dialog when the dialog is shown
        /// modally; the form size is fixed and it opens centered on the screen.
        /// </summary>
        private void InitializeComponent() {
            this.btnClose = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.Location = new System.Drawing.Point(320, 294);
            this.btnClose.Margin = new System.Windows.Forms.Padding(4);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(100, 28);
            this.btnClose.TabIndex = 6;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.SystemColors.Info;
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox1.Location = new System.Drawing.Point(16, 15);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(683, 260);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // DlgShowSignature
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(720, 331);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "DlgShowSignature";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Signature";
            this.Load += new System.EventHandler(this.DlgShowSignature_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
