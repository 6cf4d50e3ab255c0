/*
 * Provides a WinForms row that shows and edits one cutscene event: its type label, its duration in
 * frames and, for dialogue events, one multiline text box per page. Page text is read from and
 * written to the dialogue text manager reached through DalviLin.mGame, keyed by each page's
 * mTextKey. Structural changes such as adding pages or events, deleting the event or selecting it
 * go to the parent THCutsceneEditor form. The mDisableEvents flag is raised whenever code fills
 * controls, so their change handlers do not write those values back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelveRex
{
    public class THCutsceneEventControl : UserControl
    {
        THCutsceneData mCutsceneData = null;
        THCutsceneEventData mEventData = null;

        /// <summary>
        /// Starts true so events raised during InitializeComponent and construction are ignored;
        /// every handler returns early while it is set.
        /// </summary>
        bool mDisableEvents = true;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button mAddPageButton;
        private System.Windows.Forms.Button mAddEventButton;
        private System.Windows.Forms.Label mCutsceneEventTypeLabel;
        private System.Windows.Forms.FlowLayoutPanel mPagesFlowLayoutPanel;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.NumericUpDown mDurationUpDown;
        private System.Windows.Forms.ContextMenuStrip mEventMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem mEventMenuDeleteEvent;
        private System.Windows.Forms.ToolStripComboBox mAddEventToolStripComboBox;

        public THCutsceneEventControl(THCutsceneData cutsceneData, THCutsceneEventData eventData)
        {
            InitializeComponent();

            mCutsceneData = cutsceneData;
            mEventData = eventData;

            // The control's Tag carries its event data, just as each page text box's Tag carries
            // its page.
            Tag = eventData;

            string[] eventNames = Enum.GetNames(typeof(THCutsceneEventType));
            foreach (string eventName in eventNames)
                mAddEventToolStripComboBox.Items.Add(eventName);

            // mDisableEvents is still true here, so these selection changes do not add an event;
            // the combo ends with no selection, so picking any entry, even the first, raises
            // SelectedIndexChanged.
            mAddEventToolStripComboBox.SelectedItem = eventNames[0];
            mAddEventToolStripComboBox.SelectedIndex = -1;

            mDisableEvents = false;

            UpdateUIToMatchData();
        }

        /// <summary>
        /// Rebuilds every child from mEventData, so it runs after any change that alters the
        /// event's structure, such as adding a page.
        /// </summary>
        public void UpdateUIToMatchData()
        {
            mDisableEvents = true;

            mCutsceneEventTypeLabel.Text = mEventData.mType.ToString();

            // The cast truncates a fractional duration, so 12.7 shows as 12; the value must lie
            // between 0 and the designer maximum of 10000000 or the setter throws.
            mDurationUpDown.Value = (int)mEventData.mDuration;

            mPagesFlowLayoutPanel.Controls.Clear();

            switch (mEventData.mType)
            {
                case THCutsceneEventType.DIALOGUE:
                {
                    mAddPageButton.Visible = true;
                    mPagesFlowLayoutPanel.Visible = true;

                    // A DIALOGUE event is expected to be a THCutsceneDialogueEventData; the as
                    // cast gives null otherwise.
                    THCutsceneDialogueEventData eventData = mEventData as THCutsceneDialogueEventData;
                    foreach (THCutscenePage page in eventData.mPages)
                    {
                        TextBox pageTextBox = new TextBox();
                        pageTextBox.Tag = page;
                        pageTextBox.AcceptsReturn = true;
                        pageTextBox.AcceptsTab = true;
                        pageTextBox.BorderStyle = BorderStyle.None;
                        pageTextBox.Font = new System.Drawing.Font("hooge 06_55", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
                        pageTextBox.Margin = new Padding(0, 0, 0, 2);
                        pageTextBox.Multiline = true;
                        pageTextBox.Size = new Size(669, 25);

                        // Handlers are attached only after this call, so filling the text here
                        // never reaches CutscenePageTextBox_TextChanged.
                        UpdatePageTextBox(pageTextBox);

                        pageTextBox.TextChanged += new EventHandler(CutscenePageTextBox_TextChanged);
                        pageTextBox.Enter += new EventHandler(CutscenePageTextBox_Enter);

                        mPagesFlowLayoutPanel.Controls.Add(pageTextBox);
                    }
                    break;
                }
                case THCutsceneEventType.PAUSE:
                {
                    mAddPageButton.Visible = false;
                    mPagesFlowLayoutPanel.Visible = false;
                    break;
                }
                case THCutsceneEventType.FADE_OUT_MUSIC:
                {
                    mAddPageButton.Visible = false;
                    mPagesFlowLayoutPanel.Visible = false;
                    break;
                }
                case THCutsceneEventType.KILL_HERO:
                {
                    mAddPageButton.Visible = false;
                    mPagesFlowLayoutPanel.Visible = false;
                    break;
                }
            }

            mDisableEvents = false;
        }

        /// <summary>
        /// Reloads each page's text from the text manager without rebuilding; the foreach cast
        /// requires every child of the panel to be a TextBox.
        /// </summary>
        public void OnLanguageChanged()
        {
            foreach (TextBox pageTextBox in mPagesFlowLayoutPanel.Controls)
                UpdatePageTextBox(pageTextBox);
        }

        /// <summary>
        /// Also clears mDisableEvents on exit, even when called from inside UpdateUIToMatchData.
        /// </summary>
        public void UpdatePageTextBox(TextBox pageTextBox)
        {
            mDisableEvents = true;

            THCutscenePage page = (THCutscenePage)pageTextBox.Tag;

            string text = DalviLin.mGame.GetDialogueText().GetText(page.mTextKey);
            // Stored text uses LF line breaks, while a multiline TextBox needs CRLF to show them;
            // CutscenePageTextBox_TextChanged converts back.
            text = text.Replace("\n", "\r\n");

            pageTextBox.Text = text;

            Size textSize = TextRenderer.MeasureText(pageTextBox.Text, pageTextBox.Font);
            // The box grows to fit the measured text but never drops below 25 pixels, the
            // single-row height used in UpdateUIToMatchData.
            pageTextBox.Height = Math.Max(textSize.Height, 25);

            // Only Left and Center are mapped; any other alignment leaves the box's current
            // TextAlign.
            switch (page.mAlign)
            {
                case THTextAlignment.Left:
                {
                    pageTextBox.TextAlign = HorizontalAlignment.Left;
                    break;
                }
                case THTextAlignment.Center:
                {
                    pageTextBox.TextAlign = HorizontalAlignment.Center;
                    break;
                }
            }

            mDisableEvents = false;
        }

        private void mAddPageButton_Click(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            // The UI is rebuilt whether or not the parent form is an editor, so the new page gets
            // its own text box.
            THCutsceneEditor rooftopEditor = this.ParentForm as THCutsceneEditor;
            if (rooftopEditor != null)
                rooftopEditor.AddNewPage(mEventData as THCutsceneDialogueEventData);

            UpdateUIToMatchData();
        }

        private void mAddEventButton_Click(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            Button button = (Button)sender;

            // The point (0, button height) is the button's bottom-left corner, so the menu opens
            // just below the button.
            Point mouseLocation = new Point(0, button.Height);
            mouseLocation = button.PointToScreen(mouseLocation);
            mEventMenuStrip.Show(mouseLocation);
        }

        private void CutscenePageTextBox_Enter(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            THCutsceneEditor rooftopEditor = this.ParentForm as THCutsceneEditor;
            if (rooftopEditor != null)
            {
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    THCutscenePage page = (THCutscenePage)textBox.Tag;
                    // The event is selected before the page.
                    rooftopEditor.SelectCutsceneEvent(mEventData);
                    rooftopEditor.SelectPage(page);
                }
            }
        }

        private void CutscenePageTextBox_TextChanged(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                // The box is resized on every edit with the same 25-pixel floor as
                // UpdatePageTextBox.
                System.Drawing.Size textSize = TextRenderer.MeasureText(textBox.Text, textBox.Font);
                textBox.Height = Math.Max(textSize.Height, 25);

                THCutsceneEditor cutsceneEditor = this.ParentForm as THCutsceneEditor;
                if (cutsceneEditor != null)
                {
                    THTextManager dialogueText = DalviLin.mGame.GetDialogueText();

                    THCutscenePage page = (THCutscenePage)textBox.Tag;
                    // CRLF is turned back into LF so the stored text keeps the form
                    // UpdatePageTextBox expects; nothing is stored when the parent is not an
                    // editor.
                    dialogueText.SetText(page.mTextKey, textBox.Text.Replace("\r\n", "\n"));

                    cutsceneEditor.OnPageTextUpdated(page);
                }
            }
        }

        private void label12_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clicking the row's background selects this event in the editor.
        /// </summary>
        private void THCutsceneEventControl_Click(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            THCutsceneEditor cutsceneEditor = this.ParentForm as THCutsceneEditor;
            if (cutsceneEditor != null)
                cutsceneEditor.SelectCutsceneEvent(mEventData);
        }

        private void mDurationUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            mEventData.mDuration = (float)mDurationUpDown.Value;
        }

        private void AddCutsceneEvent(THCutsceneEventType type)
        {
            THCutsceneEditor rooftopEditor = this.ParentForm as THCutsceneEditor;
            if (rooftopEditor != null)
                rooftopEditor.AddNewCutsceneEvent(type, mEventData);
        }

        private void mAddEventToolStripComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            string eventName = mAddEventToolStripComboBox.SelectedItem.ToString();
            // The item text is an enum name added in the constructor, so Enum.Parse maps it back
            // to the event type.
            THCutsceneEventType type = (THCutsceneEventType)Enum.Parse(typeof(THCutsceneEventType), eventName);

            // Resetting the index raises SelectedIndexChanged again with no selected item; the
            // guard stops that nested call before SelectedItem.ToString() would fail on null.
            mDisableEvents = true;
            mAddEventToolStripComboBox.SelectedIndex = -1;
            mDisableEvents = false;

            // The new event is added only after the combo is cleared, passing this event to
            // AddNewCutsceneEvent.
            AddCutsceneEvent(type);
        }

        private void mEventMenuDeleteEvent_Click(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            THCutsceneEditor rooftopEditor = this.ParentForm as THCutsceneEditor;
            if (rooftopEditor != null)
                rooftopEditor.DeleteEvent(mEventData);            
        }

        /// <summary>
        /// The context menu is created with the components container, so disposing the container
        /// disposes the menu too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The same context menu serves both the add-event button and the whole control, so
        /// right-clicking the row also offers adding and deleting events.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mAddPageButton = new System.Windows.Forms.Button();
            this.mAddEventButton = new System.Windows.Forms.Button();
            this.mEventMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mEventMenuDeleteEvent = new System.Windows.Forms.ToolStripMenuItem();
            this.mCutsceneEventTypeLabel = new System.Windows.Forms.Label();
            this.mPagesFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.label12 = new System.Windows.Forms.Label();
            this.mDurationUpDown = new System.Windows.Forms.NumericUpDown();
            this.mAddEventToolStripComboBox = new System.Windows.Forms.ToolStripComboBox();
            this.mEventMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.mDurationUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // mAddPageButton
            // 
            this.mAddPageButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.mAddPageButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mAddPageButton.Location = new System.Drawing.Point(277, 0);
            this.mAddPageButton.Margin = new System.Windows.Forms.Padding(0);
            this.mAddPageButton.Name = "mAddPageButton";
            this.mAddPageButton.Size = new System.Drawing.Size(24, 25);
            this.mAddPageButton.TabIndex = 44;
            this.mAddPageButton.Text = "+";
            this.mAddPageButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.mAddPageButton.UseVisualStyleBackColor = true;
            this.mAddPageButton.Click += new System.EventHandler(this.mAddPageButton_Click);
            // 
            // mAddEventButton
            // 
            this.mAddEventButton.ContextMenuStrip = this.mEventMenuStrip;
            this.mAddEventButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mAddEventButton.Location = new System.Drawing.Point(26, -1);
            this.mAddEventButton.Margin = new System.Windows.Forms.Padding(0);
            this.mAddEventButton.Name = "mAddEventButton";
            this.mAddEventButton.Size = new System.Drawing.Size(24, 25);
            this.mAddEventButton.TabIndex = 45;
            this.mAddEventButton.Text = "+";
            this.mAddEventButton.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.mAddEventButton.UseVisualStyleBackColor = true;
            this.mAddEventButton.Click += new System.EventHandler(this.mAddEventButton_Click);
            // 
            // mEventMenuStrip
            // 
            this.mEventMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mAddEventToolStripComboBox,
            this.mEventMenuDeleteEvent});
            this.mEventMenuStrip.Name = "mEventMenuStrip";
            this.mEventMenuStrip.Size = new System.Drawing.Size(182, 75);
            // 
            // mEventMenuDeleteEvent
            // 
            this.mEventMenuDeleteEvent.Name = "mEventMenuDeleteEvent";
            this.mEventMenuDeleteEvent.Size = new System.Drawing.Size(217, 22);
            this.mEventMenuDeleteEvent.Text = "Delete Event";
            this.mEventMenuDeleteEvent.Click += new System.EventHandler(this.mEventMenuDeleteEvent_Click);
            // 
            // mCutsceneEventTypeLabel
            // 
            this.mCutsceneEventTypeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.mCutsceneEventTypeLabel.AutoSize = true;
            this.mCutsceneEventTypeLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mCutsceneEventTypeLabel.Location = new System.Drawing.Point(55, 4);
            this.mCutsceneEventTypeLabel.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.mCutsceneEventTypeLabel.Name = "mCutsceneEventTypeLabel";
            this.mCutsceneEventTypeLabel.Size = new System.Drawing.Size(49, 13);
            this.mCutsceneEventTypeLabel.TabIndex = 46;
            this.mCutsceneEventTypeLabel.Text = "Dialogue";
            // 
            // mPagesFlowLayoutPanel
            // 
            this.mPagesFlowLayoutPanel.AutoSize = true;
            this.mPagesFlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.mPagesFlowLayoutPanel.Location = new System.Drawing.Point(304, 0);
            this.mPagesFlowLayoutPanel.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.mPagesFlowLayoutPanel.Name = "mPagesFlowLayoutPanel";
            this.mPagesFlowLayoutPanel.Size = new System.Drawing.Size(769, 25);
            this.mPagesFlowLayoutPanel.TabIndex = 47;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(155, 4);
            this.label12.Margin = new System.Windows.Forms.Padding(0);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(44, 13);
            this.label12.TabIndex = 60;
            this.label12.Text = "Frames:";
            this.label12.Click += new System.EventHandler(this.label12_Click);
            // 
            // mDurationUpDown
            // 
            this.mDurationUpDown.Location = new System.Drawing.Point(204, 1);
            this.mDurationUpDown.Margin = new System.Windows.Forms.Padding(0);
            this.mDurationUpDown.Maximum = new decimal(new int[] {
            10000000,
            0,
            0,
            0});
            this.mDurationUpDown.Name = "mDurationUpDown";
            this.mDurationUpDown.Size = new System.Drawing.Size(54, 20);
            this.mDurationUpDown.TabIndex = 59;
            this.mDurationUpDown.ValueChanged += new System.EventHandler(this.mDurationUpDown_ValueChanged);
            // 
            // mAddEventToolStripComboBox
            // 
            this.mAddEventToolStripComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.mAddEventToolStripComboBox.Name = "mAddEventToolStripComboBox";
            this.mAddEventToolStripComboBox.Size = new System.Drawing.Size(121, 23);
            this.mAddEventToolStripComboBox.SelectedIndexChanged += new System.EventHandler(this.mAddEventToolStripComboBox_SelectedIndexChanged);
            // 
            // THCutsceneEventControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ContextMenuStrip = this.mEventMenuStrip;
            this.Controls.Add(this.label12);
            this.Controls.Add(this.mDurationUpDown);
            this.Controls.Add(this.mPagesFlowLayoutPanel);
            this.Controls.Add(this.mCutsceneEventTypeLabel);
            this.Controls.Add(this.mAddEventButton);
            this.Controls.Add(this.mAddPageButton);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "THCutsceneEventControl";
            this.Size = new System.Drawing.Size(1080, 29);
            this.Click += new System.EventHandler(this.THCutsceneEventControl_Click);
            this.mEventMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.mDurationUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
