/*
 * A Windows Forms dialog that collects card and billing data for one payment, or for a set of
 * payments keyed by port, and hands them to the shared easyIntegrator object to post. The
 * constructor builds the controls, copies amounts and billing fields from
 * easyIntegrator.transFields, can ask the server for fees, and applies the configured colors.
 * setCipScreen refills the fields and the status bar. Account text, whether typed or swiped, is
 * parsed in edtAccount_Leave, which decides whether the expiry and address fields are editable.
 * btnProcess_Click runs processIt once, once per port, or on a background worker behind a splash
 * dialog; processIt writes the form's values back into transFields, posts them, and clears the
 * sensitive fields on every exit. Closing stops the readers and, when no charge is in flight,
 * wipes the form and the integrator's transaction, result and multi-transaction state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

using Microsoft.Win32;
using System.ComponentModel;

namespace cyredex {
    /**
     * <class explicit="true">
     *    <summary>
     *  Main Screen shown to Meansure transaction preferences. 
     *    </summary>
     * </class>
     */
    internal class CipScreen : Form {

        private System.ComponentModel.IContainer components;
        private TextBox edtAccount;
        private GroupBox pnlAddress;
        private Label label2;
        private Label edtTransType;
        private Label label1;
        private TextBox edtExpDate;
        private TextBox edtCVV;
        private Label label6;
        private TextBox edtZipCode;
        private Label label5;
        private TextBox edtAddress;
        private Label label4;
        private Label label3;
        protected TextBox edtAmount;
        private TextBox edtApproval;
        private Button btnProcess;
        private Button btnCancel;
        private Label lblCardType;
        private Label lblName;
        private Label label9;
        private Label lblProgress;
        private Button btnVoice;
        private Label label7;
        private PictureBox pictureBox1;
        private TextBox edtTotalAmount;
        private Label label8;
        protected TextBox edtTips;
        protected Label lblTip;
        protected Panel pnlTip;
        private GroupBox pnlLevel2;
        private TextBox edtTax;
        private TextBox edtOrdernumber;
        private TextBox edtCustomerCode;
        private Label label13;
        private Label label12;
        private Label label11;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel sbarVersion;
        private ImageList imageList1;
        private PictureBox pictureBox2;
        private BackgroundWorker backgroundWorker1;
        private Button btnClear;
        private PictureBox picMagtek;
        private PictureBox picIDTech;
        private Label lblDebitFee;
        private Label label10;
        private GroupBox pnlApproval;
        private ToolStripStatusLabel sbarProcessor;

        /// <summary>
        /// Shared state for the whole dialog: every value read from or written to transFields,
        /// resultsFields, configFields and communicationFields goes through this object.
        /// </summary>
        internal EasyIntegrator easyIntegrator;
        /// <summary>
        /// Set only by btnVoice_Click; processIt then treats a credit sale as a force and relabels
        /// it.
        /// </summary>
        private Boolean isVoice = false;
        /// <summary>
        /// Modal splash shown while backgroundWorker1 posts a debit;
        /// backgroundWorker1_RunWorkerCompleted disposes it and sets it back to null.
        /// </summary>
        private DlgPinpadSplash dlgPinpadSplash;
        /// <summary>
        /// Cleared by btnVoice_Click so that edtAccount_Leave stops pulling focus back to the
        /// account box when parsing blanks it.
        /// </summary>
        private Boolean keepFocus = true;
        /// <summary>
        /// True when setCipScreen finds account text already loaded; the next edtAccount_Enter
        /// parses that text once and then resets the flag.
        /// </summary>
        private Boolean accountSent = false;
        
        /// <value cref="ResultStatus">
        /// <summary>
        ///     Whether a response has been received from the remote server or not.
        /// </summary>
        /// </value>
        public Boolean ResultStatus = false;
        /// <summary>
        /// Last result passed to onSwipe; edtAccount_Leave checks its Track2 to tell a pinpad swipe
        /// from other input.
        /// </summary>
        private Ingenico6550.SwipeFields swipeFields;
        /// <summary>
        /// Blocks a second Process click and makes Cancel and Clear do nothing. It also keeps
        /// FormClosing from wiping the integrator state once a charge has started; no path that
        /// closes after processing resets it.
        /// </summary>
        private Boolean isProcessing;
        /// <summary>
        /// Set in the constructor when multiTrans.transList has any entries; it switches fee
        /// display, processing and button visibility to per-port mode.
        /// </summary>
        private Boolean isMultiTrans = false;
        /// <summary>
        /// Credit and debit fees for the multi-port total, read from multiTrans in getFee and used
        /// only for display.
        /// </summary>
        private double multiCreditFee = 0;
        private double multiDebitFee = 0;

        /// <value cref="processed">
        /// <summary>
        ///     Whether the transaction was submitted for processing or not.
        /// </summary>
        /// </value>
        public Boolean processed = false;
       
        /// <summary>
        /// Set when any port's charge reports success; the multi-port finally block then forces the
        /// overall ResultStatus to true.
        /// </summary>
        private Boolean atLeastOneProcessed;
        /// <summary>
        /// Records that edtAccount_Leave switched the pinpad device off for outside input, so
        /// FormClosing can switch it back on.
        /// </summary>
        private Boolean wasIngenicoActivated = false;
        /// <summary>
        /// True when no account data was handed in with the transaction, computed once in the
        /// constructor.
        /// </summary>
        internal bool isSecure;

        /// <summary>
        /// Standard form dispose override.
        /// </summary>
        /// <param name="disposing">Status of the object being disposed</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Designer generated code")]
        protected override void Dispose(Boolean disposing) {
            // Releases the designer container, and with it imageList1, before the base form cleans
            // up.
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Standard method to declare Gui, for the form.  
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Designer generated code")]
        private void InitializeComponent() {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CipScreen));
            edtAccount = new TextBox();
            pnlAddress = new GroupBox();
            edtCVV = new TextBox();
            label6 = new Label();
            edtZipCode = new TextBox();
            label5 = new Label();
            edtAddress = new TextBox();
            label4 = new Label();
            label2 = new Label();
            edtTransType = new Label();
            label1 = new Label();
            edtExpDate = new TextBox();
            label3 = new Label();
            edtAmount = new TextBox();
            edtApproval = new TextBox();
            btnProcess = new Button();
            btnCancel = new Button();
            lblCardType = new Label();
            lblName = new Label();
            label9 = new Label();
            lblProgress = new Label();
            btnVoice = new Button();
            label7 = new Label();
            edtTotalAmount = new TextBox();
            label8 = new Label();
            edtTips = new TextBox();
            lblTip = new Label();
            pnlTip = new Panel();
            pnlLevel2 = new GroupBox();
            edtTax = new TextBox();
            edtOrdernumber = new TextBox();
            edtCustomerCode = new TextBox();
            label13 = new Label();
            label12 = new Label();
            label11 = new Label();
            statusStrip1 = new StatusStrip();
            sbarVersion = new ToolStripStatusLabel();
            sbarProcessor = new ToolStripStatusLabel();
            imageList1 = new ImageList(components);
            backgroundWorker1 = new BackgroundWorker();
            btnClear = new Button();
            picIDTech = new PictureBox();
            picMagtek = new PictureBox();
            pictureBox2 = new PictureBox();
            pictureBox1 = new PictureBox();
            lblDebitFee = new Label();
            label10 = new Label();
            pnlApproval = new GroupBox();
            pnlAddress.SuspendLayout();
            pnlTip.SuspendLayout();
            pnlLevel2.SuspendLayout();
            statusStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picIDTech)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picMagtek)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            pnlApproval.SuspendLayout();
            this.SuspendLayout();
            // 
            // edtAccount
            // 
            edtAccount.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            edtAccount.Location = new System.Drawing.Point(9, 65);
            edtAccount.Margin = new Padding(2, 3, 2, 3);
            edtAccount.Name = "edtAccount";
            edtAccount.Size = new System.Drawing.Size(365, 23);
            edtAccount.TabIndex = 1;
            edtAccount.Leave += new EventHandler(this.edtAccount_Leave);
            edtAccount.KeyUp += new KeyEventHandler(this.edtAccount_KeyUp);
            edtAccount.KeyPress += new KeyPressEventHandler(this.edtAccount_KeyPress);
            edtAccount.Enter += new EventHandler(this.edtAccount_Enter);
            // 
            // pnlAddress
            // 
            pnlAddress.Controls.Add(this.edtCVV);
            pnlAddress.Controls.Add(this.label6);
            pnlAddress.Controls.Add(this.edtZipCode);
            pnlAddress.Controls.Add(this.label5);
            pnlAddress.Controls.Add(this.edtAddress);
            pnlAddress.Controls.Add(this.label4);
            pnlAddress.Enabled = false;
            pnlAddress.Location = new System.Drawing.Point(6, 185);
            pnlAddress.Margin = new Padding(2, 3, 2, 3);
            pnlAddress.Name = "pnlAddress";
            pnlAddress.Padding = new Padding(2, 3, 2, 3);
            pnlAddress.Size = new System.Drawing.Size(341, 87);
            pnlAddress.TabIndex = 4;
            pnlAddress.TabStop = false;
            pnlAddress.Text = "AVS and CVV Info:";
            // 
            // edtCVV
            // 
            edtCVV.Location = new System.Drawing.Point(285, 54);
            edtCVV.Margin = new Padding(2, 3, 2, 3);
            edtCVV.Name = "edtCVV";
            edtCVV.Size = new System.Drawing.Size(47, 23);
            edtCVV.TabIndex = 3;
            edtCVV.Leave += new EventHandler(this.onLeave);
            edtCVV.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtCVV.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtCVV.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // label6
            // 
            label6.Location = new System.Drawing.Point(191, 58);
            label6.Margin = new Padding(2, 0, 2, 0);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(92, 19);
            label6.TabIndex = 0;
            label6.Text = "CVV Code:";
            label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtZipCode
            // 
            edtZipCode.Location = new System.Drawing.Point(126, 54);
            edtZipCode.Margin = new Padding(2, 3, 2, 3);
            edtZipCode.Name = "edtZipCode";
            edtZipCode.Size = new System.Drawing.Size(63, 23);
            edtZipCode.TabIndex = 2;
            edtZipCode.KeyDown += new KeyEventHandler(this.edtZipCode_KeyDown);
            edtZipCode.Leave += new EventHandler(this.onLeave);
            edtZipCode.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtZipCode.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtZipCode.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // label5
            // 
            label5.Location = new System.Drawing.Point(47, 58);
            label5.Margin = new Padding(2, 0, 2, 0);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(80, 19);
            label5.TabIndex = 0;
            label5.Text = "Zip Code:";
            label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtAddress
            // 
            edtAddress.Location = new System.Drawing.Point(126, 22);
            edtAddress.Margin = new Padding(2, 3, 2, 3);
            edtAddress.Name = "edtAddress";
            edtAddress.Size = new System.Drawing.Size(206, 23);
            edtAddress.TabIndex = 1;
            edtAddress.Leave += new EventHandler(this.onLeave);
            edtAddress.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtAddress.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtAddress.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // label4
            // 
            label4.Location = new System.Drawing.Point(5, 26);
            label4.Margin = new Padding(2, 0, 2, 0);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(122, 19);
            label4.TabIndex = 0;
            label4.Text = "Street Address:";
            label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(12, 41);
            label2.Margin = new Padding(2, 0, 2, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(139, 16);
            label2.TabIndex = 0;
            label2.Text = "Swipe or Enter Card:";
            // 
            // edtTransType
            // 
            edtTransType.Font = new System.Drawing.Font("Arial Black", 12F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            edtTransType.Location = new System.Drawing.Point(6, 4);
            edtTransType.Margin = new Padding(2, 3, 2, 3);
            edtTransType.Name = "edtTransType";
            edtTransType.Size = new System.Drawing.Size(346, 26);
            edtTransType.TabIndex = 102;
            edtTransType.Text = "Trans Type";
            edtTransType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            label1.Location = new System.Drawing.Point(10, 97);
            label1.Margin = new Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(150, 19);
            label1.TabIndex = 0;
            label1.Text = "Exp. Date (MMYY):";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtExpDate
            // 
            edtExpDate.Location = new System.Drawing.Point(161, 94);
            edtExpDate.Margin = new Padding(2, 3, 2, 3);
            edtExpDate.Name = "edtExpDate";
            edtExpDate.ReadOnly = true;
            edtExpDate.Size = new System.Drawing.Size(56, 23);
            edtExpDate.TabIndex = 2;
            edtExpDate.Leave += new EventHandler(this.edtExpDate_Leave);
            edtExpDate.KeyUp += new KeyEventHandler(this.edtExpDate_KeyUp);
            edtExpDate.KeyPress += new KeyPressEventHandler(this.edtExpDate_KeyPress);
            edtExpDate.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // label3
            // 
            label3.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            label3.Font = new System.Drawing.Font("Arial", 10.2F,  System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            label3.Location = new System.Drawing.Point(2, 6);
            label3.Margin = new Padding(2, 0, 2, 0);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(92, 19);
            label3.TabIndex = 0;
            label3.Text = "Amount:";
            label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtAmount
            // 
            edtAmount.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            edtAmount.BackColor = System.Drawing.SystemColors.Window;
            edtAmount.Font = new System.Drawing.Font("Arial", 10.2F,  System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            edtAmount.ForeColor = System.Drawing.SystemColors.ControlText;
            edtAmount.Location = new System.Drawing.Point(97, 3);
            edtAmount.Margin = new Padding(2, 3, 2, 3);
            edtAmount.Name = "edtAmount";
            edtAmount.ReadOnly = true;
            edtAmount.Size = new System.Drawing.Size(65, 23);
            edtAmount.TabIndex = 101;
            edtAmount.TabStop = false;
            edtAmount.Text = "0.0";
            edtAmount.TextAlign = HorizontalAlignment.Right;
            // 
            // edtApproval
            // 
            edtApproval.Location = new System.Drawing.Point(134, 18);
            edtApproval.Margin = new Padding(2, 3, 2, 3);
            edtApproval.Name = "edtApproval";
            edtApproval.Size = new System.Drawing.Size(72, 23);
            edtApproval.TabIndex = 6;
            edtApproval.Leave += new EventHandler(this.onLeave);
            edtApproval.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtApproval.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtApproval.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // btnProcess
            // 
            btnProcess.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            btnProcess.Location = new System.Drawing.Point(350, 346);
            btnProcess.Margin = new Padding(2, 3, 2, 3);
            btnProcess.Name = "btnProcess";
            btnProcess.Size = new System.Drawing.Size(107, 48);
            btnProcess.TabIndex = 7;
            btnProcess.Text = "Process";
            btnProcess.UseVisualStyleBackColor = true;
            btnProcess.Click += new EventHandler(this.btnProcess_Click);
            btnProcess.Enter += new EventHandler(btnProcess_Enter);
            // 
            // btnCancel
            // 
            btnCancel.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(463, 347);
            btnCancel.Margin = new Padding(2, 3, 2, 3);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(107, 23);
            btnCancel.TabIndex = 8;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(this.btnCancel_Click);
            btnCancel.MouseDown += new MouseEventHandler(btnCancel_MouseDown);
            // 
            // lblCardType
            // 
            lblCardType.Location = new System.Drawing.Point(339, 157);
            lblCardType.Margin = new Padding(2, 0, 2, 0);
            lblCardType.Name = "lblCardType";
            lblCardType.Size = new System.Drawing.Size(149, 16);
            lblCardType.TabIndex = 12;
            lblCardType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblName
            // 
            lblName.AutoSize = true;
            lblName.Location = new System.Drawing.Point(54, 156);
            lblName.Margin = new Padding(2, 0, 2, 0);
            lblName.Name = "lblName";
            lblName.Size = new System.Drawing.Size(0, 16);
            lblName.TabIndex = 103;
            lblName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.Location = new System.Drawing.Point(261, 156);
            label9.Margin = new Padding(2, 0, 2, 0);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(79, 16);
            label9.TabIndex = 103;
            label9.Text = "Card Type:";
            label9.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblProgress
            // 
            lblProgress.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            lblProgress.BackColor = System.Drawing.SystemColors.Info;
            lblProgress.Font = new System.Drawing.Font("Arial", 10.2F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            lblProgress.ForeColor = System.Drawing.Color.Red;
            lblProgress.Location = new System.Drawing.Point(319, 326);
            lblProgress.Margin = new Padding(2, 0, 2, 0);
            lblProgress.Name = "lblProgress";
            lblProgress.Size = new System.Drawing.Size(168, 16);
            lblProgress.TabIndex = 105;
            lblProgress.Text = "Verifying...";
            lblProgress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            lblProgress.Visible = false;
            // 
            // btnVoice
            // 
            btnVoice.Location = new System.Drawing.Point(226, 295);
            btnVoice.Margin = new Padding(2, 3, 2, 3);
            btnVoice.Name = "btnVoice";
            btnVoice.Size = new System.Drawing.Size(164, 24);
            btnVoice.TabIndex = 106;
            btnVoice.TabStop = false;
            btnVoice.Text = "Voice Authorization";
            btnVoice.UseVisualStyleBackColor = true;
            btnVoice.Visible = false;
            btnVoice.Click += new EventHandler(this.btnVoice_Click);
            // 
            // label7
            // 
            label7.Location = new System.Drawing.Point(7, 20);
            label7.Margin = new Padding(2, 0, 2, 0);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(124, 19);
            label7.TabIndex = 0;
            label7.Text = "Approval Number:";
            label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtTotalAmount
            // 
            edtTotalAmount.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            edtTotalAmount.BackColor = System.Drawing.SystemColors.Window;
            edtTotalAmount.Font = new System.Drawing.Font("Arial", 10.2F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            edtTotalAmount.ForeColor = System.Drawing.SystemColors.WindowText;
            edtTotalAmount.Location = new System.Drawing.Point(500, 67);
            edtTotalAmount.Margin = new Padding(2, 3, 2, 3);
            edtTotalAmount.Name = "edtTotalAmount";
            edtTotalAmount.ReadOnly = true;
            edtTotalAmount.Size = new System.Drawing.Size(65, 23);
            edtTotalAmount.TabIndex = 109;
            edtTotalAmount.TabStop = false;
            edtTotalAmount.Text = "0.0";
            edtTotalAmount.TextAlign = HorizontalAlignment.Right;
            // 
            // label8
            // 
            label8.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            label8.Font = new System.Drawing.Font("Arial", 10.2F,  System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            label8.Location = new System.Drawing.Point(377, 71);
            label8.Margin = new Padding(2, 0, 2, 0);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(120, 19);
            label8.TabIndex = 108;
            label8.Text = "Total Amount:";
            label8.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // edtTips
            // 
            edtTips.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            edtTips.BackColor = System.Drawing.SystemColors.Window;
            edtTips.Font = new System.Drawing.Font("Arial", 10.2F, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            edtTips.ForeColor = System.Drawing.SystemColors.ControlText;
            edtTips.Location = new System.Drawing.Point(97, 33);
            edtTips.Margin = new Padding(2, 3, 2, 3);
            edtTips.Name = "edtTips";
            edtTips.ReadOnly = true;
            edtTips.Size = new System.Drawing.Size(65, 23);
            edtTips.TabIndex = 111;
            edtTips.TabStop = false;
            edtTips.Text = "0.0";
            edtTips.TextAlign = HorizontalAlignment.Right;
            // 
            // lblTip
            // 
            lblTip.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            lblTip.Font = new System.Drawing.Font("Arial", 10.2F,  System.Drawing.FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            lblTip.Location = new System.Drawing.Point(2, 36);
            lblTip.Margin = new Padding(2, 0, 2, 0);
            lblTip.Name = "lblTip";
            lblTip.Size = new System.Drawing.Size(92, 19);
            lblTip.TabIndex = 110;
            lblTip.Text = "Tip:";
            lblTip.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // pnlTip
            // 
            pnlTip.Anchor = ((AnchorStyles.Top | AnchorStyles.Right));
            pnlTip.Controls.Add(this.edtTips);
            pnlTip.Controls.Add(this.label3);
            pnlTip.Controls.Add(this.edtAmount);
            pnlTip.Controls.Add(this.lblTip);
            pnlTip.Location = new System.Drawing.Point(403, 0);
            pnlTip.Margin = new Padding(2, 3, 2, 3);
            pnlTip.Name = "pnlTip";
            pnlTip.Size = new System.Drawing.Size(167, 62);
            pnlTip.TabIndex = 114;
            // 
            // pnlLevel2
            // 
            pnlLevel2.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            pnlLevel2.Controls.Add(this.edtTax);
            pnlLevel2.Controls.Add(this.edtOrdernumber);
            pnlLevel2.Controls.Add(this.edtCustomerCode);
            pnlLevel2.Controls.Add(this.label13);
            pnlLevel2.Controls.Add(this.label12);
            pnlLevel2.Controls.Add(this.label11);
            pnlLevel2.Location = new System.Drawing.Point(356, 185);
            pnlLevel2.Margin = new Padding(2, 3, 2, 3);
            pnlLevel2.Name = "pnlLevel2";
            pnlLevel2.Padding = new Padding(2, 3, 2, 3);
            pnlLevel2.Size = new System.Drawing.Size(217, 105);
            pnlLevel2.TabIndex = 5;
            pnlLevel2.TabStop = false;
            pnlLevel2.Text = "Level 2";
            // 
            // edtTax
            // 
            edtTax.Location = new System.Drawing.Point(135, 76);
            edtTax.Margin = new Padding(2, 3, 2, 3);
            edtTax.Name = "edtTax";
            edtTax.Size = new System.Drawing.Size(75, 23);
            edtTax.TabIndex = 2;
            edtTax.TextAlign = HorizontalAlignment.Right;
            edtTax.Leave += new EventHandler(this.onLeave);
            edtTax.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtTax.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtTax.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // edtOrdernumber
            // 
            edtOrdernumber.Location = new System.Drawing.Point(135, 46);
            edtOrdernumber.Margin = new Padding(2, 3, 2, 3);
            edtOrdernumber.Name = "edtOrdernumber";
            edtOrdernumber.Size = new System.Drawing.Size(75, 23);
            edtOrdernumber.TabIndex = 1;
            edtOrdernumber.Leave += new EventHandler(this.onLeave);
            edtOrdernumber.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtOrdernumber.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtOrdernumber.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // edtCustomerCode
            // 
            edtCustomerCode.Location = new System.Drawing.Point(135, 19);
            edtCustomerCode.Margin = new Padding(2, 3, 2, 3);
            edtCustomerCode.Name = "edtCustomerCode";
            edtCustomerCode.Size = new System.Drawing.Size(75, 23);
            edtCustomerCode.TabIndex = 0;
            edtCustomerCode.Leave += new EventHandler(this.onLeave);
            edtCustomerCode.KeyUp += new KeyEventHandler(EnterKeyUp);
            edtCustomerCode.KeyPress += new KeyPressEventHandler(this.ignoreKey);
            edtCustomerCode.Enter += new EventHandler(this.edtAddress_Enter);
            // 
            // label13
            // 
            label13.Location = new System.Drawing.Point(92, 79);
            label13.Margin = new Padding(2, 0, 2, 0);
            label13.Name = "label13";
            label13.Size = new System.Drawing.Size(39, 19);
            label13.TabIndex = 2;
            label13.Text = "Tax:";
            // 
            // label12
            // 
            label12.Location = new System.Drawing.Point(13, 48);
            label12.Margin = new Padding(2, 0, 2, 0);
            label12.Name = "label12";
            label12.Size = new System.Drawing.Size(118, 19);
            label12.TabIndex = 1;
            label12.Text = "Order Number:";
            // 
            // label11
            // 
            label11.Location = new System.Drawing.Point(3, 22);
            label11.Margin = new Padding(2, 0, 2, 0);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(128, 19);
            label11.TabIndex = 0;
            label11.Text = "Customer Code:";
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.sbarVersion,
            this.sbarProcessor});
            statusStrip1.Location = new System.Drawing.Point(0, 397);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Padding = new Padding(1, 0, 11, 0);
            statusStrip1.Size = new System.Drawing.Size(574, 22);
            statusStrip1.TabIndex = 115;
            statusStrip1.Text = "statusStrip1";
            // 
            // sbarVersion
            // 
            sbarVersion.AutoSize = false;
            sbarVersion.BorderSides = ((ToolStripStatusLabelBorderSides)((ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Right)));
            sbarVersion.Name = "sbarVersion";
            sbarVersion.Size = new System.Drawing.Size(350, 17);
            sbarVersion.Text = "Version";
            sbarVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // sbarProcessor
            // 
            sbarProcessor.BorderSides = ((ToolStripStatusLabelBorderSides)(ToolStripStatusLabelBorderSides.Left));
            sbarProcessor.Name = "sbarProcessor";
            sbarProcessor.Size = new System.Drawing.Size(58, 17);
            sbarProcessor.Text = "Processor";
            sbarProcessor.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // imageList1
            // 
            imageList1.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            imageList1.TransparentColor = System.Drawing.Color.Transparent;
            imageList1.Images.SetKeyName(0, "Visa.PNG");
            imageList1.Images.SetKeyName(1, "mastercard.PNG");
            imageList1.Images.SetKeyName(2, "amex2.PNG");
            imageList1.Images.SetKeyName(3, "discover.PNG");
            imageList1.Images.SetKeyName(4, "diners2.PNG");
            imageList1.Images.SetKeyName(5, "diners2.PNG");
            imageList1.Images.SetKeyName(6, "MivoNo_creditcard_v06_OUTLINED-Small.png");
            imageList1.Images.SetKeyName(7, "visa2.PNG");
            imageList1.Images.SetKeyName(8, "mc2.PNG");
            imageList1.Images.SetKeyName(9, "discover2.PNG");
            // 
            // backgroundWorker1
            // 
            backgroundWorker1.DoWork += new DoWorkEventHandler(this.backgroundWorker1_DoWork);
            backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // btnClear
            // 
            btnClear.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            btnClear.Location = new System.Drawing.Point(463, 371);
            btnClear.Margin = new Padding(2, 3, 2, 3);
            btnClear.Name = "btnClear";
            btnClear.Size = new System.Drawing.Size(107, 23);
            btnClear.TabIndex = 8;
            btnClear.Text = "Clear";
            btnClear.UseVisualStyleBackColor = true;
            btnClear.Click += new EventHandler(this.btnClear_Click_1);
            // 
            // picIDTech
            // 
            picIDTech.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            picIDTech.Image = global::cyredex.Properties.Resources.idtech;
            picIDTech.Location = new System.Drawing.Point(327, 373);
            picIDTech.Margin = new Padding(2, 3, 2, 3);
            picIDTech.Name = "picIDTech";
            picIDTech.Size = new System.Drawing.Size(19, 16);
            picIDTech.SizeMode = PictureBoxSizeMode.StretchImage;
            picIDTech.TabIndex = 119;
            picIDTech.TabStop = false;
            picIDTech.Visible = false;
            // 
            // picMagtek
            // 
            picMagtek.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Right));
            picMagtek.Image = global::cyredex.Properties.Resources.magtek;
            picMagtek.Location = new System.Drawing.Point(328, 349);
            picMagtek.Margin = new Padding(2, 3, 2, 3);
            picMagtek.Name = "picMagtek";
            picMagtek.Size = new System.Drawing.Size(19, 16);
            picMagtek.SizeMode = PictureBoxSizeMode.StretchImage;
            picMagtek.TabIndex = 118;
            picMagtek.TabStop = false;
            picMagtek.Visible = false;
            // 
            // pictureBox2
            // 
            pictureBox2.Location = new System.Drawing.Point(495, 141);
            pictureBox2.Margin = new Padding(2, 3, 2, 3);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new System.Drawing.Size(76, 49);
            pictureBox2.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox2.TabIndex = 117;
            pictureBox2.TabStop = false;
            // 
            // pictureBox1
            // 
            pictureBox1.Anchor = ((AnchorStyles.Bottom | AnchorStyles.Left));
            pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            pictureBox1.InitialImage = global::cyredex.Properties.Resources.SecuredBy_2;
            pictureBox1.Location = new System.Drawing.Point(7, 367);
            pictureBox1.Margin = new Padding(2, 3, 2, 3);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(80, 29);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 107;
            pictureBox1.TabStop = false;
            // 
            // lblDebitFee
            // 
            lblDebitFee.BackColor = System.Drawing.SystemColors.ButtonFace;
            lblDebitFee.Location = new System.Drawing.Point(9, 121);
            lblDebitFee.Name = "lblDebitFee";
            lblDebitFee.Size = new System.Drawing.Size(557, 19);
            lblDebitFee.TabIndex = 120;
            lblDebitFee.Text = "If paying by VISA Debit, Fee Amount will be $x.xx for a Total of ";
            lblDebitFee.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblDebitFee.Visible = false;
            // 
            // label10
            // 
            label10.AutoSize = true;
            label10.Location = new System.Drawing.Point(7, 156);
            label10.Name = "label10";
            label10.Size = new System.Drawing.Size(48, 16);
            label10.TabIndex = 121;
            label10.Text = "Name:";
            // 
            // pnlApproval
            // 
            pnlApproval.Controls.Add(this.edtApproval);
            pnlApproval.Controls.Add(this.label7);
            pnlApproval.Location = new System.Drawing.Point(6, 278);
            pnlApproval.Name = "pnlApproval";
            pnlApproval.Size = new System.Drawing.Size(212, 49);
            pnlApproval.TabIndex = 6;
            pnlApproval.TabStop = false;
            // 
            // CipScreen
            //  
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = this.btnCancel;
            ClientSize = new System.Drawing.Size(574, 419);
            Controls.Add(this.pnlApproval);
            Controls.Add(this.label10);
            Controls.Add(this.lblDebitFee);
            Controls.Add(this.picIDTech);
            Controls.Add(this.picMagtek);
            Controls.Add(this.pictureBox2);
            Controls.Add(this.statusStrip1);
            Controls.Add(this.pnlLevel2);
            Controls.Add(this.pnlTip);
            Controls.Add(this.edtTotalAmount);
            Controls.Add(this.label8);
            Controls.Add(this.pictureBox1);
            Controls.Add(this.btnVoice);
            Controls.Add(this.lblProgress);
            Controls.Add(this.label9);
            Controls.Add(this.lblName);
            Controls.Add(this.lblCardType);
            Controls.Add(this.btnClear);
            Controls.Add(this.btnCancel);
            Controls.Add(this.btnProcess);
            Controls.Add(this.pnlAddress);
            Controls.Add(this.edtTransType);
            Controls.Add(this.edtExpDate);
            Controls.Add(this.edtAccount);
            Controls.Add(this.label1);
            Controls.Add(this.label2);
            DoubleBuffered = true;
            Font = new System.Drawing.Font("Arial", 10.2F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Margin = new Padding(2, 3, 2, 3);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CipScreen";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Secured By MivoNo™";
            FormClosing += new FormClosingEventHandler(this.CipScreen_FormClosing);
            pnlAddress.ResumeLayout(false);
            pnlAddress.PerformLayout();
            pnlTip.ResumeLayout(false);
            pnlTip.PerformLayout();
            pnlLevel2.ResumeLayout(false);
            pnlLevel2.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picIDTech)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picMagtek)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            pnlApproval.ResumeLayout(false);
            pnlApproval.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        private void onEnter(object sender, EventArgs e) {
            CIPUtils.onEnter(ref sender);
        }
        /// <summary>
        /// Leave handler shared by the optional text boxes; CIPUtils.onLeave does the work and
        /// receives the sender by reference.
        /// </summary>
        private void onLeave(object sender, EventArgs e) {
            CIPUtils.onLeave(ref sender);
        }
        /// <summary>
        /// KeyPress filter shared by the same optional text boxes; the key rules live in
        /// CIPUtils.ignoreKey.
        /// </summary>
        private void ignoreKey(object sender, KeyPressEventArgs e) {
            CIPUtils.ignoreKey(e);
        }

        /// <summary>
        /// Passes the form itself along so CIPUtils can move focus or act on other controls of this
        /// dialog.
        /// </summary>
        private void EnterKeyUp(object sender, KeyEventArgs e) {
            CIPUtils.EnterKeyUp(this, sender, e);
        }

        /// <summary>
        /// Shows the debit-fee notice only for a positive fee. The notice quotes the fee and fee
        /// plus total, so a fee of 1.5 on a total of 20 shows 21.5 as formatted by
        /// CIPUtils.formatAsAmount.
        /// </summary>
        private void setDebitLabel(double value, double total) {
            if(value > 0) {
                lblDebitFee.Text = "If paying by VISA Debit, Fee Amount will be $" + CIPUtils.formatAsAmount(value) + " for a Total of $" + CIPUtils.formatAsAmount(value + total);
                lblDebitFee.Visible = true;
            } else {
                // A zero or negative fee hides the notice instead of showing a zero fee.
                lblDebitFee.Visible = false;
            }
        }

        /// <summary>
        /// Retrieves Fee to be displayed.
        /// </summary>
        private void getFee() {
            // In multi mode the fees were already computed into multiTrans, so no server call is
            // made; the tip panel is shown only when the credit fee is positive.
            if(isMultiTrans) {
                multiCreditFee = this.easyIntegrator.multiTrans.AmountCreditFee;
                Boolean hasCreditFee = multiCreditFee > 0;
                this.pnlTip.Visible = hasCreditFee;
                if(hasCreditFee) {
                    // The tip panel is reused to show the fee: its caption changes to Fee and
                    // edtTips holds the fee amount.
                    this.lblTip.Text = "Fee:";
                    this.edtTips.Text = CIPUtils.formatAsAmount(multiCreditFee);
                    multiDebitFee = easyIntegrator.multiTrans.AmountDebitFee;
                    double amount = easyIntegrator.multiTrans.Amount;
                    this.edtAmount.Text = CIPUtils.formatAsAmount(amount);
                    // The total adds only the credit fee; e.g. amount 50 with credit fee 2 shows
                    // 52. The debit fee appears only in the notice line.
                    this.edtTotalAmount.Text = CIPUtils.formatAsAmount(amount + multiCreditFee);
                    setDebitLabel(multiDebitFee, easyIntegrator.multiTrans.Amount);
                } else {
                    // Without a credit fee the tip panel stays hidden and only the total box shows
                    // the plain multi amount.
                    edtTotalAmount.Text = CIPUtils.formatAsAmount(easyIntegrator.multiTrans.Amount);
                }
            } else {
                // A single transaction of a type that cannot carry a fee stops here; the
                // constructor turns this into a failed construction.
                if(!Trans.isFeeFeasible(this.easyIntegrator.transFields.TransType)) {
                    throw new Exception("Invalid Transaction Type for Fee Based License");
                }

                // Builds the request as a Document root carrying the server id and
                // Command=GetFees, with a Params child whose AmountBill is the current
                // AmountTotal.
                System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
                System.Xml.XmlElement rootElement = xmlDocument.CreateElement("Document");
                rootElement.SetAttribute(EasyIntegrator.SERVER_ID, this.easyIntegrator.communicationFields.ServerID);
                rootElement.SetAttribute("Command", "GetFees");
                System.Xml.XmlElement xmlElement = CIPUtils.getElement(rootElement, "Params");
                xmlElement.SetAttribute("AmountBill", CIPUtils.formatAsAmount(this.easyIntegrator.transFields.AmountTotal));
                xmlDocument.AppendChild(rootElement);

                System.Xml.XmlDocument responseDocument = new System.Xml.XmlDocument();

                // A null header means no reply, so the request is sent once more; a second null
                // reply ends the lookup with an error.
                System.Xml.XmlElement Header = this.easyIntegrator.sendRequest(xmlDocument, "GetFees");
                if(Header == null) {
                    Header = this.easyIntegrator.sendRequest(xmlDocument, "GetFees");
                    if(Header == null) {
                        throw new Exception("Server Not Responding");
                    }
                }

                // The header Result must start with Y. Otherwise everything after its first
                // character becomes the error text, so a Result of "NDeclined" raises "Declined".
                string responseResult = Header.GetAttribute("Result");

                if(!responseResult.StartsWith("Y")) {
                    throw new Exception(responseResult.Substring(1));
                }

                System.Xml.XmlElement resultSet = CIPUtils.getElement(Header, "Params");
                // The inner Params element carries its own Result; when CIPUtils.isTrue rejects
                // it, that text is raised as the error.
                responseResult = resultSet.GetAttribute("Result");

                this.lblDebitFee.Visible = false;
                if(CIPUtils.isTrue(responseResult)) {
                    responseResult = resultSet.GetAttribute("AmountFee");
                    double amountFee = double.Parse(responseResult);
                    // Keeps the larger of the server fee and any fee already on the transaction;
                    // e.g. an existing 3.00 and a server value of 2.50 leave 3.00.
                    if(amountFee > this.easyIntegrator.transFields.AmountFee) {
                        this.easyIntegrator.transFields.AmountFee = double.Parse(responseResult);
                    }

                    // The debit fee is only shown in the notice line and is never stored in
                    // transFields.
                    responseResult = resultSet.GetAttribute("DebitFee");
                    amountFee = double.Parse(responseResult);
                    this.setDebitLabel(amountFee, this.easyIntegrator.transFields.AmountTotal);

                    this.pnlTip.Visible = true;
                    this.lblTip.Visible = true;
                    this.lblTip.Text = "Fee:";
                    this.edtTips.Text = CIPUtils.formatAsAmount(this.easyIntegrator.transFields.AmountFee);
                    this.edtAmount.Text = CIPUtils.formatAsAmount(this.easyIntegrator.transFields.AmountTotal);
                    // Total shown = AmountTotal + AmountFee, the same sum the charge will carry
                    // when processIt is called with these two values.
                    this.edtTotalAmount.Text = CIPUtils.formatAsAmount(this.easyIntegrator.transFields.AmountTotal + this.easyIntegrator.transFields.AmountFee);
                } else {
                    throw new Exception(responseResult);
                }
            }
        }

        /// <summary>
        /// Scans only the form's direct children; btnProcess, btnCancel, btnClear and btnVoice are
        /// all added straight to the form, so all four are recoloured.
        /// </summary>
        private void setButtonsColor(Color color) {
            foreach(Control control in this.Controls) {
                if(control is Button) {
                    control.BackColor = color;
                }
            }
        }

        /// <summary>
        /// Constructs cip screen chown to user.
        /// </summary>
        /// <param name="easyIntegrator">Object of type <see cref="EasyIntegrator"/></param>
        public CipScreen(EasyIntegrator easyIntegrator) {
            // Controls must exist before any field below is written, so the designer setup runs
            // first.
            this.InitializeComponent();
            
            this.easyIntegrator = easyIntegrator;
            this.easyIntegrator.reportsFields.Clear();

            // Blank account data at construction means the card will be entered on this screen.
            this.isSecure = CIPUtils.isBlank(easyIntegrator.transFields.AccountData);
            this.isMultiTrans = easyIntegrator.multiTrans.transList.Count > 0;

            this.edtTransType.Text = Trans.getTransCaption(easyIntegrator.transFields.TransType);
            this.edtTips.Text = string.Format("{0:F2}", easyIntegrator.transFields.AmountTip);
            // The Amount box shows the total less the tip; e.g. AmountTotal 25 with AmountTip 5
            // shows "20.00" through the F2 format.
            this.edtAmount.Text = string.Format("{0:F2}", easyIntegrator.transFields.AmountTotal - easyIntegrator.transFields.AmountTip);
            // Level 2 values are cut to 17 characters for the customer code and 25 for the order
            // number before display.
            this.edtCustomerCode.Text = CIPUtils.truncate(easyIntegrator.transFields.Level2CustomerCode, 17);
            this.edtOrdernumber.Text = CIPUtils.truncate(easyIntegrator.transFields.Level2OrderNumber, 25);
            this.edtTax.Text = CIPUtils.formatAsAmount(CIPUtils.truncate(easyIntegrator.transFields.Level2Tax));

            // pass values from server
            this.edtAddress.Text = easyIntegrator.transFields.BillingStreetAddress;
            this.edtZipCode.Text = easyIntegrator.transFields.BillingZip;

            // If trans is credit force, or credit return set approval number from server
            if(easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_FORCE) || 
                easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_RETURN) && easyIntegrator.configFields.Processor.ToUpper().Equals("CANADA")) {
                    // Because && binds tighter than ||, the CANADA check limits only returns; a
                    // force always receives the approval number handed in.
                    this.edtApproval.Text = easyIntegrator.transFields.ApprovalNumber;
            }

            CIPUtils.setColors(this, this.easyIntegrator);
            // CipScreen_Load is called directly, with null arguments, so device setup and panel
            // visibility are settled during construction.
            this.CipScreen_Load(null, null);

            // The test-mode banner is added only when test mode is on and the processor is
            // CIPUtils.MIVONO_NET.
            if(easyIntegrator.communicationFields.InTestMode && easyIntegrator.configFields.Processor.Equals(CIPUtils.MIVONO_NET)) {
                this.Text += " ****** TEST MODE ****** TEST MODE ******";
            }

            // Any getFee failure is rethrown with the same message, so the dialog is never built
            // with an unknown fee.
            if(easyIntegrator.configFields.UseFees) {
                try {
                    this.getFee();
                } catch(Exception e) {
                    throw new Exception(e.Message);
                }
            } else {
                // Without fees the fee is forced to 0 and the total box shows the plain amount of
                // the single or multi transaction.
                easyIntegrator.transFields.AmountFee = 0;
                if(isMultiTrans) {
                    this.edtTotalAmount.Text = string.Format("{0:F2}", easyIntegrator.multiTrans.Amount);
                } else {
                    this.edtTotalAmount.Text = string.Format("{0:F2}", easyIntegrator.transFields.AmountTotal);
                }
            }

            // A configured colour of 0, or the ARGB value of Color.Transparent, leaves the
            // designer colour in place; any other value colours the form and the version panel.
            int color = easyIntegrator.configFields.screenColor;
            if(color != 0) {
                if(color != Color.Transparent.ToArgb()) {
                    this.BackColor = Color.FromArgb(color);
                    sbarVersion.BackColor = Color.FromArgb(color);
                }
            }
            

            // The same two skip values apply to the button colour.
            color = easyIntegrator.configFields.buttonsColor;
            if(color != 0) {
                if(color != Color.Transparent.ToArgb()) {
                    setButtonsColor(Color.FromArgb(color));
                }
            }
        }

        private void updateText(String text) {
            this.edtAccount.Text = text;
        }

        /// <summary>
        /// Clears the form first, then in standard mode reloads every field from transFields, so
        /// stale input from an earlier use cannot remain.
        /// </summary>
        internal void setCipScreen() {
            this.clear();
            if(EasyIntegrator.inStandardMode()) {
                this.edtAccount.Text = easyIntegrator.transFields.AccountData;

                // Expiry and CVV are copied only when account data is present, since they belong
                // to that card.
                if(!CIPUtils.isBlank(easyIntegrator.transFields.AccountData)) {
                    this.edtExpDate.Text = easyIntegrator.transFields.AccountExpirationDate;
                    this.edtCVV.Text = easyIntegrator.transFields.CVVNumber;
                }

                this.edtAddress.Text = easyIntegrator.transFields.BillingStreetAddress;
                this.edtApproval.Text = easyIntegrator.transFields.ApprovalNumber;
                this.edtZipCode.Text = easyIntegrator.transFields.BillingZip;
                this.edtCustomerCode.Text = easyIntegrator.transFields.Level2CustomerCode;
                this.edtOrdernumber.Text = easyIntegrator.transFields.Level2OrderNumber;
                this.edtTax.Text = CIPUtils.formatAsAmount(easyIntegrator.transFields.Level2Tax);
            }

            sbarVersion.Text = "DLL Version: " + EasyIntegrator.GetVersion();
            string processorTitle = easyIntegrator.configFields.Processor;
            // The machine name or IP is appended for every processor except CIPUtils.MIVONO_NET.
            if(!processorTitle.Equals(CIPUtils.MIVONO_NET)) {
                processorTitle = processorTitle + " - " + easyIntegrator.communicationFields.MachineNameIP;
            }
            sbarProcessor.Text = "Processor: " + processorTitle;

            // Approval is editable for CANADA returns and for any type Trans.needsApproval
            // accepts; otherwise the box is read-only and out of the tab order.
            bool needApproval = (easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_RETURN) && easyIntegrator.configFields.Processor.ToUpper().Equals("CANADA") ||
                Trans.needsApproval(easyIntegrator.transFields.TransType));
            this.setEnabled(edtApproval, needApproval);

            // Voice authorization is offered only for a single credit sale, and the approval panel
            // is hidden for every multi-port charge.
            btnVoice.Visible = !isMultiTrans && easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_SALE);
            pnlApproval.Visible = !isMultiTrans;

            // Preloaded account text is parsed on the first entry into the account box; see
            // edtAccount_Enter.
            if(edtAccount.Text.Length > 0) {
                accountSent = true;
            }
            // if transaction is reverse, turns edit control red
            if(Trans.isReturn(easyIntegrator.transFields.TransType)) {
                this.edtTransType.ForeColor = Color.Red;
            } else {
                this.edtTransType.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// Ignores any sender that is not a TextBox, including the null sender of direct calls such
        /// as edtAccount_Leave(null, null).
        /// </summary>
        private void setInactiveColor(object sender, EventArgs e) {
            if(sender is TextBox) {
                ((TextBox)sender).BackColor = CIPUtils.InactiveFieldColor;
            }
        }

        private void setActiveColor(object sender, EventArgs e) {
            if(sender is TextBox) {
                ((TextBox)sender).BackColor = CIPUtils.ACTIVE_COLOR;
            }
        }
        
        /// <summary>
        /// Gives no return value: the result is left in easyIntegrator.resultsFields. Failed checks
        /// return early with processed still false, so the caller keeps the window open. A blank
        /// account sets DialogResult to Cancel, and any exception becomes ResultMessage with
        /// ResultStatus false.
        /// </summary>
        private void processIt(double amount, double amountFee) {
            try {
                // Blank account means nothing to charge: the dialog is marked cancelled and the
                // transaction fields are cleared, which the caller treats as a reason to close.
                if(CIPUtils.isBlank(edtAccount.Text)) {
                    this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                    easyIntegrator.transFields.Clear();
                    return;
                }

                // A void cannot run without the approval number it refers to, so focus is sent
                // there.
                if(easyIntegrator.transFields.TransType.Equals(Trans.VOID) && CIPUtils.isBlank(edtApproval.Text)) {
                    MessageBox.Show("Generic Void Requires Approval Number", "Select", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    edtApproval.Focus();
                    return;
                }

                // A voice sale with a blank approval is switched to a force, and the next check
                // then stops it; e.g. isVoice with an empty approval becomes CREDIT_FORCE and
                // shows the approval-required message.
                if(isVoice && easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_SALE)) {
                    if(CIPUtils.isBlank(edtApproval.Text)) {
                        easyIntegrator.transFields.TransType = Trans.CREDIT_FORCE;
                    }
                    edtTransType.Text = Trans.CREDIT_FORCE_CAPTION;
                }

                if(CIPUtils.isBlank(edtApproval.Text) && easyIntegrator.transFields.TransType == Trans.CREDIT_FORCE) {
                    MessageBox.Show("Approval Code Required for Force Transactions", "Message",  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    edtApproval.Focus();
                    return;
                }
				
				// The expiry check runs for swiped cards as well as typed ones.
				bool isValidDate = CIPUtils.isValidExpDate(edtExpDate.Text);
				if(!isValidDate) {
                    MessageBox.Show("Invalid Expiration Date", "Message",  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    edtExpDate.Focus();
					return;
				}

                // Set before any posting, so from here on the caller closes the window even if
                // validation of the amount or the post itself fails.
                processed = true;

				// keep track of swipe value
				string swipe = easyIntegrator.swipe;

                // if swipe is not blank, trat as swipe
                if(!CIPUtils.isBlank(swipe)) {
                    // A captured raw swipe takes precedence over the account box, and then the
                    // expiry box is not copied into transFields.
                    easyIntegrator.transFields.AccountData = swipe;
                } else {
                    easyIntegrator.transFields.AccountData = edtAccount.Text;
                    easyIntegrator.transFields.AccountExpirationDate = edtExpDate.Text;
				}

                // The amount comes from the parameter, not the form, so multi-port processing can
                // post a different amount for each port.
                easyIntegrator.transFields.AmountTotal = amount;
                easyIntegrator.transFields.AmountFee = amountFee;
                easyIntegrator.transFields.ApprovalNumber = edtApproval.Text;
                easyIntegrator.transFields.BillingStreetAddress = edtAddress.Text;
                easyIntegrator.transFields.BillingZip = edtZipCode.Text;
                easyIntegrator.transFields.CVVNumber = edtCVV.Text;
                easyIntegrator.transFields.Level2CustomerCode = edtCustomerCode.Text;
                easyIntegrator.transFields.Level2OrderNumber = edtOrdernumber.Text;
                easyIntegrator.transFields.Level2Tax = CIPUtils.parseAmount(edtTax.Text);

                bool isDebit = Trans.isDebit(easyIntegrator.transFields.TransType);

                // A zero or negative amount is rejected after processed is set, so the message
                // reaches the caller through ResultMessage.
                if(amount <= 0) {
                    throw new Exception("Invalid Amount");
                }

                // The request is prepared, turned into XML, and the stored swipe is cleared before
                // posting, so a later call cannot reuse the raw card data.
                easyIntegrator.prepareCCRequest(easyIntegrator.transFields.TransType);
                easyIntegrator.getXmlRequest(easyIntegrator.transFields.TransType);
                easyIntegrator.swipe = "";

                easyIntegrator.postTransaction(lblProgress);
            } catch(Exception e) {
                easyIntegrator.resultsFields.ResultMessage = e.Message;
                easyIntegrator.resultsFields.ResultStatus = false;
            } finally {
                // Runs on every exit, including the early returns, so account data and other
                // sensitive fields never stay in transFields after this call.
                easyIntegrator.transFields.clearSensitiveFields();
            }
        }

        /// <summary>
        /// isProcessing makes repeated clicks, or clicks triggered by a swipe during a charge, do
        /// nothing.
        /// </summary>
        private void btnProcess_Click(object sender, EventArgs e) {
            if(isProcessing) {
                return;
            }

            // With no account yet, the click acts as a request to focus and parse the account box
            // instead of charging.
            if(edtAccount.Text.Length == 0) {
                edtAccount_Enter(sender, e);
                return;
            }
            if(edtExpDate.Text.Length == 0) {
                edtExpDate.Focus();
                return;
            }

            isProcessing = true;
            
            // The threaded reader is stopped before the charge so it cannot write into the fields
            // while they are being read.
            stopVivo();
            easyIntegrator.resultsFields.BillingName = this.lblName.Text;
            easyIntegrator.setIngenicoSwipeFields();

            // Each port key in transList is charged with its own amount. communicationFields.Port
            // is switched per entry and restored in finally, and the window closes whatever
            // happens.
            if(isMultiTrans) {
                int originalPort = easyIntegrator.communicationFields.Port;
                DateTime startDateTime = DateTime.Now;
                bool timeout = false;
                try {
                    double creditFee = 0, debitFee = 0;
                    // processIt clears easyIntegrator.swipe, so the captured swipe is saved here
                    // and put back after each port.
                    string swipe = easyIntegrator.swipe;

                    lblProgress.Visible = true;
                    
                    foreach(string portString in easyIntegrator.multiTrans.transList.Keys) {
                        double amount = (double)easyIntegrator.multiTrans.transList[portString];

                        // After the time limit passes, the remaining ports are recorded as timed
                        // out without being posted.
                        if(timeout) {
                            easyIntegrator.multiTrans.setResultsTimeout(portString, amount);
                        } else {
                            easyIntegrator.communicationFields.Port = int.Parse(portString);
                            // Fills creditFee and debitFee for this port through ref; only the
                            // credit fee is charged with the amount.
                            easyIntegrator.getFee(portString, amount, ref creditFee, ref debitFee);

                            // The loop runs on the UI thread, so DoEvents, Update and a 100 ms
                            // sleep let the progress text repaint before the blocking post.
                            Application.DoEvents();
                            lblProgress.Text = "Processing $" + CIPUtils.formatAsAmount(amount);
                            lblProgress.Update();
                            Application.DoEvents();
                            Thread.Sleep(100);

                            processIt(amount, creditFee);

                            easyIntegrator.swipe = swipe;
                            easyIntegrator.multiTrans.setResults(portString, easyIntegrator);

                            if(easyIntegrator.resultsFields.ResultStatus) {
                                atLeastOneProcessed = true;
                            }
                        }

                        // Elapsed time is measured from the start of the whole batch; e.g. if the
                        // first two ports take 50 s each, diff is 100 s > 90 s and the third port
                        // is only marked timed out.
                        TimeSpan diff = DateTime.Now - startDateTime;
                        timeout = diff.TotalMilliseconds > 90 * 1000;
                    }
                } finally {
                    easyIntegrator.swipe = "";
                    easyIntegrator.communicationFields.Port = originalPort;
                    if(atLeastOneProcessed) {
                        easyIntegrator.resultsFields.ResultStatus = true;
                    }
                    // isProcessing is still true here, so FormClosing skips clear and cleanup and
                    // the per-port results stay available to the caller.
                    this.Close();
                }
            } else {
                bool isDebit = Trans.isDebit(easyIntegrator.transFields.TransType);
                // Pinpad data exists when any of PinPadNumber, PinpadBlock or SMID is non-blank.
                bool hasPinpad = !CIPUtils.isBlank(easyIntegrator.transFields.PinPadNumber) || !CIPUtils.isBlank(easyIntegrator.transFields.PinpadBlock) || !CIPUtils.isBlank(easyIntegrator.transFields.SMID);
                this.isProcessing = true;
                // This is the path for a debit with no pinpad data when PopupOnDebit is set. The
                // charge runs on the background worker while the modal splash is shown, and
                // RunWorkerCompleted closes the splash and, once the charge was submitted, this
                // form. That is why this path returns without calling Close.
                if(easyIntegrator.configFields.PopupOnDebit) {
                    if(isDebit && !hasPinpad) {
                        // The worker starts before ShowDialog; its Invoke can only run once the
                        // splash's modal loop is pumping messages on this thread.
                        this.backgroundWorker1.RunWorkerAsync();
                        lblProgress.Visible = true;
                        lblProgress.Update();
                        edtAccount.Update();
                        edtExpDate.Update();
                        this.dlgPinpadSplash = new DlgPinpadSplash(easyIntegrator);
                        CIPUtils.setColors(this.dlgPinpadSplash, easyIntegrator);
                        this.dlgPinpadSplash.ShowDialog(this);
                        return;
                    }
                }
                lblProgress.Visible = true;
                lblProgress.Update();
                edtAccount.Update();
                edtExpDate.Update();
                // The single charge uses the amount and fee already in transFields, including any
                // fee set by getFee.
                this.processIt(easyIntegrator.transFields.AmountTotal, easyIntegrator.transFields.AmountFee);
                // A charge that a check stopped leaves the window open for the correction.
                if(processed || this.DialogResult == System.Windows.Forms.DialogResult.Cancel) {
                    this.Close();
                } else {
                    // Clearing isProcessing lets the user correct the field and click Process or
                    // Cancel again.
                    this.isProcessing = false;
                    lblProgress.Visible = false;
                }
            }
        }

        /// <summary>
        /// Callback set in CipScreen_Load for the pinpad device. A cancelled swipe records the
        /// message and presses Cancel; otherwise the card goes into the account box, is parsed, and
        /// Process is pressed. The device is hard-reset in every case.
        /// </summary>
        internal void onSwipe(Ingenico6550.SwipeFields swipeFields) {
            try {
                this.swipeFields = swipeFields;
                if(swipeFields.canceled) {
                    easyIntegrator.resultsFields.ResultMessage = "Cancelled By Customer";
                    MessageBox.Show("Cancelled By Customer");
                    // PerformClick reaches btnCancel_Click, which closes only when no charge is
                    // running.
                    btnCancel.PerformClick();
                } else { 		            
                edtAccount.Text = swipeFields.card;
                // Called with a null sender; setInactiveColor ignores it and the parse still runs
                // on the new text.
                edtAccount_Leave(null, null);
                btnProcess.PerformClick();
            }
            } finally {
                if(easyIntegrator.ingenico6550 != null) {
                    easyIntegrator.ingenico6550.hardReset();
                }
            }
        }

        /// <summary>
        /// Parses whatever is in the account box through easyIntegrator.parseSwipe and then sets
        /// which fields are editable. Any exception is shown and the whole form is cleared.
        /// </summary>
        private void edtAccount_Leave(object sender, EventArgs e) {
            try {
                setInactiveColor(sender, e);
                if(CIPUtils.isBlank(edtAccount.Text)) {
                    return;
                }
    
                // if track 2 is null, we got an external swipe, and the Ingenico Payment may be active
                if(CIPUtils.isBlank(swipeFields.Track2) && easyIntegrator.isIngenicoActivated()) {
                    // Outside input is refused for debit: the account is blanked, and the catch
                    // below shows the message and clears the form.
                    if(Trans.isDebit(easyIntegrator.transFields.TransType)) {
                        edtAccount.Text = "";
                        throw new Exception("Please use the Ingenico Device on Debit Transactions");
                    }
                    // For credit, the pinpad is stopped and marked inactive so it does not read in
                    // parallel; wasIngenicoActivated lets FormClosing restore it.
                    easyIntegrator.ingenico6550.stopReading();
                    lblProgress.Text = "Ingenico Inactive";
                    lblProgress.Update();
                    easyIntegrator.ingenico6550.hardReset();
                    this.wasIngenicoActivated = true;
                    easyIntegrator.ingenico6550.isActivated = false;
                } 
    
                // parseSwipe receives the name, account, card type and expiry controls to fill;
                // the Update calls repaint them at once.
                easyIntegrator.parseSwipe(edtAccount.Text, this.lblName, this.edtAccount, this.lblCardType, this.edtExpDate);
                lblName.Update();
                lblCardType.Update();
                edtExpDate.Update();
    
                // Parsing left no account, so focus returns to the account box unless voice mode
                // cleared keepFocus.
                if(CIPUtils.isBlank(edtAccount.Text)) {
                    if(keepFocus) {
                        edtAccount_Enter(sender, e);
                    }
                    return;
                }
                
                // The card index is used only inside the image list bounds; imageList1 holds ten
                // images, so an index of -1 or 10 leaves the picture unchanged.
                int cardtype = CIPUtils.getCardNumber(easyIntegrator.resultsFields.AccountCardType);
    
                // set the card type picture
                if(cardtype >= 0 && cardtype < imageList1.Images.Count) {
                    pictureBox2.Image = imageList1.Images[cardtype];
                    pictureBox2.Update();
                }
                
                // Typed entry: a pure debit type or non-numeric text is refused and the box reset;
                // a numeric typed number on a credit-or-debit sale becomes a plain credit sale.
                if(!easyIntegrator.isSwipe) {
					// if parsing failed because we need a swipe, but isSwipe is false, show error and return
                    if(Trans.isPureDebit(easyIntegrator.transFields.TransType) || !CIPUtils.isNumeric(edtAccount.Text)) {
                        MessageBox.Show(Swipe.swipeError);
                        edtAccount.Text = "";
                        edtExpDate.Text = "";
                        edtAccount.Focus();
						setActiveColor(edtAccount, e);
                        return;
                    } else {
						// means account data is valid, and stripped of all delimiters
                        if(easyIntegrator.transFields.TransType == Trans.CREDIT_DEBIT_SALE) {
                            easyIntegrator.transFields.TransType = Trans.CREDIT_SALE;
                        }
                    }
                }
    
                // Expiry is editable and gets focus only for typed cards, since a swipe supplies
                // it.
                setEnabled(edtExpDate, !easyIntegrator.isSwipe);
                if(!easyIntegrator.isSwipe) {
                    edtExpDate.Focus();
                }
    
                // Address and CVV apply only to typed credit sales and credit auths; the group is
                // disabled for everything else.
                pnlAddress.Enabled = !easyIntegrator.isSwipe && 
                    (easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_SALE) || easyIntegrator.transFields.TransType.Equals(Trans.CREDIT_AUTH));
            } catch(Exception exception) {
                CIPUtils.showException(this.easyIntegrator, exception);
                clear();
            }
			
        }

        /// <summary>
        /// Uses ReadOnly instead of Enabled, so the value stays visible; removing the tab stop also
        /// makes isFocusable skip the box.
        /// </summary>
        private void setEnabled(TextBox text, Boolean enabled) {
            text.ReadOnly = !enabled;
            text.TabStop = enabled;
        }

        /// <summary>
        /// Resets the integrator for the next transaction: swipe and parse flags, sensitive fields,
        /// pinpad reading, multi-port list, and both result sets. Only FormClosing calls it, and
        /// only when no charge ran.
        /// </summary>
        private void cleanup() {
            this.processed = false;
            this.easyIntegrator.swipe = "";
            this.easyIntegrator.isSwipe = false;
            this.easyIntegrator.transFields.clearSensitiveFields();
            if(this.easyIntegrator.ingenico6550 != null) {
                this.easyIntegrator.ingenico6550.stopReading();
                this.easyIntegrator.ingenico6550.hardReset();
            }
            this.easyIntegrator.multiTrans.Clear();
            this.easyIntegrator.resultsFields.Clear();
            this.easyIntegrator.resultsFeeFields.Clear();
        }

        /// <summary>
        /// While a charge is posting, Cancel has no effect so the result cannot be lost mid-post.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e) {
            if(!isProcessing) {
                Close();
            }
        }

        /// <summary>
        /// On the first entry after setCipScreen loaded an account, the text is parsed once and the
        /// flag is cleared, so later entries only recolour the box.
        /// </summary>
        private void edtAccount_Enter(object sender, EventArgs e) {
            this.setActiveColor(sender, e);
            if(accountSent) {
                edtAccount_Leave(edtAccount, null);
                accountSent = false;
                // If the parse kept an account, focus jumps to Process, which also lets
                // ProcessAfterSwipe logic apply.
                if(!CIPUtils.isBlank(edtAccount.Text)) {
                    btnProcess.Focus();
                }
            }
        }

        /// <summary>
        /// Returns the form to its empty state: account editable, expiry read-only, address group
        /// disabled, card labels and picture blank, and the parse flag reset.
        /// </summary>
        private void clear() {
            this.setEnabled(edtAccount, true);
            this.setEnabled(edtExpDate, false);
            this.edtAccount_Enter(null,null);
            this.pnlAddress.Enabled = false;
            // One chained assignment blanks all eight text boxes.
            this.edtAccount.Text = edtExpDate.Text = edtAddress.Text = edtZipCode.Text = edtCVV.Text = edtCustomerCode.Text = edtOrdernumber.Text = edtTax.Text = "";
            this.edtApproval.Text = "";

            this.lblCardType.Text = "";
            this.lblName.Text = "";
            this.lblName.Text = "";
            this.pictureBox2.Image = null;
            this.edtAccount.Enabled = true;
            easyIntegrator.isSwipe = false;
            this.edtAccount.Focus();
        }

        private void btnClear_Click(object sender, EventArgs e) {
            this.clear();
        }

        /// <summary>
        /// On Return, plain track-one text is left as typed (see below); anything else is
        /// normalized, parsed, and charged at once when ProcessAfterSwipe is set and Process
        /// already has focus.
        /// </summary>
        private void edtAccount_KeyUp(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Return) {
                // avoid swiping debit for t-1 of non-ingenico swipe
                string accountCopy = edtAccount.Text;
                // The IndexOf test requires the first t1End to be the trailing one, so text that
                // also contains the end marker earlier is normalized.
                if(accountCopy.StartsWith(Swipe.t1Start) && accountCopy.EndsWith(Swipe.t1End) && accountCopy.IndexOf(Swipe.t1End) == accountCopy.Length - Swipe.t1End.Length) {
                    return;
                }
                Swipe.normalize(ref accountCopy); 
                edtAccount.Text = accountCopy;
                edtAccount_Leave(null, null);
                if(easyIntegrator.configFields.ProcessAfterSwipe && btnProcess.Focused) {
                    btnProcess.PerformClick();
                }
            }
        }

        private void edtExpDate_Enter(object sender, EventArgs e) {

        }

        /// <summary>
        /// A control can take focus here only when visible, enabled, and either an editable text
        /// box or a button.
        /// </summary>
        private Boolean isFocusable(Control ctrl) {
            if(!ctrl.Visible || !ctrl.Enabled) {
                return false;
            }
            if(ctrl is TextBox) {
                return !((TextBox)ctrl).ReadOnly;
            } else if(ctrl is Button) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the tab order forward from the sender and skips read-only, hidden or disabled
        /// controls; it gives up when the walk returns null.
        /// </summary>
        private void focusOnNextControl(object sender) {
            TextBox textBox = (TextBox)sender;
            Control nextControl = this.GetNextControl(textBox, true);
            while(!isFocusable(nextControl)) {
                nextControl = this.GetNextControl(nextControl, true);
                if(nextControl == null) {
                    return;
                }
            }
            nextControl.Focus();
        }

        /// <summary>
        /// Return in the expiry box moves to the next usable control rather than submitting.
        /// </summary>
        private void edtExpDate_KeyUp(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Return) {
                focusOnNextControl(sender);
            }
        }

        /// <summary>
        /// Switches the charge to a force: approval becomes editable and focused, the type and
        /// caption change, and isVoice lets processIt require the approval number.
        /// </summary>
        private void btnVoice_Click(object sender, EventArgs e) {
            DlgVoiceApproval dlgVoiceApproval = new DlgVoiceApproval();
            CIPUtils.setColors(dlgVoiceApproval, easyIntegrator);
            edtApproval.ReadOnly = false;
            keepFocus = false;
            edtApproval.Focus();
            easyIntegrator.transFields.TransType = Trans.CREDIT_FORCE;
            edtTransType.Text = Trans.CREDIT_FORCE_CAPTION;
            isVoice = true;
        }

        /// <summary>
        /// Overridable method when form loads.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public virtual void CipScreen_Load(Object sender, EventArgs e) {
            // Prepares the readers: isSwipe is reset, the devices receive the account box and
            // progress label, the pinpad callback is set when the device is active, and the
            // threaded reader is started. A failure of that reader is shown but does not stop the
            // form.
            try {
                this.Icon = CIPUtils.getIcon();
                
                easyIntegrator.isSwipe = false; // to be set in "parseSwipe"

                easyIntegrator.prepareDevices(edtAccount, lblProgress);

                if(easyIntegrator.isIngenicoActivated()) {
                    easyIntegrator.ingenico6550.onSwipe = new Ingenico6550.OnSwipe(onSwipe);
                }

                if(easyIntegrator.vivoTech != null) {
                    try {
                        easyIntegrator.vivoTech.setComponents(ref this.lblName, ref this.edtAccount, ref this.lblCardType, ref this.edtExpDate);
                        easyIntegrator.vivoTech.openPort();
                        // The reader loop runs on its own named thread; stopVivo ends it through
                        // stopQuery and closePort.
                        Thread thread = new Thread(easyIntegrator.vivoTech.startThread);
                        thread.Name = "VivoThread";
                        thread.Start();
                    } catch(Exception e2) {
                        CIPUtils.showException(this.easyIntegrator, e2);
                    }
                }

                bool isSale = Trans.CREDIT_ADD_TIP.Equals(easyIntegrator.transFields.TransType);
                // Tip panel visibility follows UseTips here; getFee can show the same panel again
                // as a fee panel.
                this.pnlTip.Visible = easyIntegrator.configFields.UseTips;


                // Level 2 data is shown only for credit sale, return, force and auth, and only
                // when UseLevel2 is on.
                bool isNoSwipeTrans = easyIntegrator.transFields.TransType == Trans.CREDIT_SALE ||
                    easyIntegrator.transFields.TransType == Trans.CREDIT_RETURN ||
                    easyIntegrator.transFields.TransType == Trans.CREDIT_FORCE ||
                    easyIntegrator.transFields.TransType == Trans.CREDIT_AUTH;
                
                this.pnlLevel2.Visible = easyIntegrator.configFields.UseLevel2 && isNoSwipeTrans;
            } catch(Exception exception) {
                throw exception;
            }
        }

        private void label7_Click(object sender, EventArgs e) {

        }

        private void edtAddress_Enter(object sender, EventArgs e) {
            this.setActiveColor(sender, e);
        }

        private void edtExpDate_Leave(object sender, EventArgs e) {
            this.setInactiveColor(sender, e);
        }

        /// <summary>
        /// Marks Return as handled on key down; KeyUp handlers such as EnterKeyUp still receive the
        /// key.
        /// </summary>
        private void edtZipCode_KeyDown(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Return) {
                e.Handled = true;
            }
        }

        private void edtAddress_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        private void edtAccount_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Backspace always passes; other keys pass only as digits while the text has at most three
        /// characters, so "122" accepts a fourth digit but "1225" takes no more.
        /// </summary>
        private void edtExpDate_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar != (Char)8) {
                if(e.KeyChar < '0' || e.KeyChar > '9' || this.edtExpDate.Text.Length > 3) {
                    e.Handled = true;
                }
            }
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        private void edtAmountPreviouslyApproved_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        private void edtZipCode_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        private void edtCVV_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        private void edtApproval_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }

        private void textBox1_KeyPress(object sender, KeyPressEventArgs e) {
            if(e.KeyChar == (Char)13) {
                e.Handled = true;
            }
        }


        /// <summary>
        /// Only the tax box is reformatted: its parsed value is written back, and a value of 100000
        /// or more keeps focus there.
        /// </summary>
        private void edtZipCode_Leave(object sender, EventArgs e) {
            setInactiveColor(sender, e);
            if(sender == edtTax) {
                double value = CIPUtils.parseAmount(edtTax.Text);
                edtTax.Text = Convert.ToString(value);
                if(value >= 100000) {
                    edtTax.Focus();
                }
            }
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e) {
            // processIt reads and sets the window's controls, so it runs on the window's thread.
            this.Invoke((MethodInvoker)delegate {
                // The worker thread waits in Invoke until processIt finishes on the window's
                // thread.
                processIt(easyIntegrator.transFields.AmountTotal, easyIntegrator.transFields.AmountFee);
            });
        }

        /// <summary>
        /// Disposing the splash ends its modal dialog; then the same close-or-retry rule as the
        /// single path applies.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            dlgPinpadSplash.Dispose();
            dlgPinpadSplash = null;
            if(processed || this.DialogResult == System.Windows.Forms.DialogResult.Cancel) {
                this.Close();
            } else {
                this.isProcessing = false;
                lblProgress.Visible = false;
            }
        }

        /// <summary>
        /// Cuts text to its first n characters; e.g. 35 characters with n = 30 keep the first 30.
        /// </summary>
        private void limitInput(TextBox textbox, int n) {
            if(textbox.Text.Length > n) {
                textbox.Text = textbox.Text.Substring(0, n);
            }
        }
        
        private void edtCustomerCode_KeyUp(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Return) {
                focusOnNextControl(sender);
            }
            // Applied after every key, so pasted or typed text longer than 30 characters is cut at
            // once.
            limitInput((TextBox)sender, 30);
        }

        /// <summary>
        /// Discards input, stops the query loop and closes the port. Exceptions are ignored so that
        /// processing and closing go ahead even if the reader is gone.
        /// </summary>
        private void stopVivo() {
            try {
                if(easyIntegrator.vivoTech != null) {
                    easyIntegrator.vivoTech.discard();
                    easyIntegrator.vivoTech.stopQuery();
                    easyIntegrator.vivoTech.closePort();
                }
            } catch(Exception) {
            }
        }

        /// <summary>
        /// Readers are always stopped and the pinpad reset, and the device is switched back on if
        /// this form switched it off. State is wiped only when no charge ran, so a finished charge
        /// keeps its results for the caller.
        /// </summary>
        private void CipScreen_FormClosing(object sender, FormClosingEventArgs e) {
            stopVivo();
            easyIntegrator.resetPinpad();
            if(this.wasIngenicoActivated) {
                easyIntegrator.ingenico6550.isActivated = true;
            }
            if(!isProcessing) {
                clear();
                cleanup();
            }
        }

        private void btnProcess_Enter(object sender, EventArgs e) {
            // When the threaded reader reports a swipe, moving focus to Process starts the charge.
            if(easyIntegrator.vivoTech != null && easyIntegrator.vivoTech.cardSwiped) {
                btnProcess.PerformClick();
            }
        }

        private void btnClear_Click_1(object sender, EventArgs e) {
            // Ignored during a charge; otherwise the form is cleared and the account box
            // recoloured as active.
            if(!this.isProcessing) {
                this.clear();
                this.edtAccount_Enter(sender, e);
            }
        }

        private void btnCancel_MouseDown(object sender, MouseEventArgs e) {
            // Cancel fires on mouse press instead of waiting for release.
            btnCancel.PerformClick();
        }
    }
}
