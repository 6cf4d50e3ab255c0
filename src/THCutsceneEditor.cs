/*
 * Selecting a cutscene in the list ends any running preview, clears the selection and rebuilds the
 * event rows. Selecting or adding an event refreshes the dialogue settings panel and loads that
 * event into a preview state that is created on demand and added to the game. Each settings
 * handler writes either through the previewed dialogue event, when it shows the selected event, or
 * straight into the data. The mDisableEvents flag makes the handlers ignore values set from code.
 * Mouse input forwarded from the game window either drags the dialogue window or sets a movement
 * destination.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    /// <summary>
    /// The F8 cutscene editor: lists the cutscenes of Dialogue.xml, shows one THCutsceneEventControl
    /// row per event of the selected one, and previews the selected event in the game window
    /// through a THEditorCutsceneState. Edits change the loaded data and text in place; Save writes
    /// Dialogue.xml and the dialogue CSVs to a chosen folder.
    /// </summary>
    public class THCutsceneEditor : Form
    {
        private DalviLin mGame;
        private ContentManager mContent;

        /// <summary>
        /// The cutscene chosen in the list box, or null; every event operation returns early
        /// without it.
        /// </summary>
        private THCutsceneData mCutsceneData;
        /// <summary>
        /// Rows are highlighted by comparing their Tag with this object by reference, and a preview
        /// only counts as current when its event data is this same object.
        /// </summary>
        private THCutsceneEventData mSelectedEvent;
        /// <summary>
        /// Cleared whenever the selected event changes, and reapplied to the preview after each
        /// reload.
        /// </summary>
        private THCutscenePage mSelectedPage;

        /// <summary>
        /// Created on the first preview and set back to null by EndPreview, so each cutscene gets a
        /// fresh state.
        /// </summary>
        private THEditorCutsceneState mPreviewState;
        /// <summary>
        /// The event last loaded into the preview; it can lag behind the selection, which
        /// GetPreviewDialogueEvent checks.
        /// </summary>
        private THCutsceneEvent mPreviewEvent;

        /// <summary>
        /// Set while a mouse press that began inside the previewed dialogue window is held; the
        /// window follows the mouse by this offset.
        /// </summary>
        private bool mDraggingWindow;
        /// <summary>
        /// Mouse position minus the window's top-left corner at the moment of the press: a press at
        /// (130, 50) on a window at (100, 40) gives (30, 10).
        /// </summary>
        private float mDragOffsetX;
        private float mDragOffsetY;

        /// <summary>
        /// Set while the controls are filled from the data, so their change handlers ignore it.
        /// </summary>
        private bool mDisableEvents;

        private ListBox mCutsceneListBox;
        private FlowLayoutPanel mEventsFlowLayoutPanel;
        private ComboBox mLanguageComboBox;
        private Button mSaveButton;
        private Panel mDialoguePanel;
        private TextBox mCharacterTextBox;
        private ComboBox mStyleComboBox;
        private CheckBox mShowWindowCheckBox;
        private CheckBox mDoTeletypeCheckBox;
        private CheckBox mPlayTeletypeSoundCheckBox;
        private NumericUpDown mTailLengthUpDown;
        private NumericUpDown mTailRadiusUpDown;

        internal THCutsceneEditor(DalviLin game, ContentManager content)
        {
            mGame = game;
            mContent = content;

            InitializeComponent();

            // Names are added in the factory's order, so a list box index maps straight to
            // GetCutscenes()[index].
            foreach (THCutsceneData cutscene in mGame.GetCutsceneFactory().GetCutscenes())
                mCutsceneListBox.Items.Add(cutscene.mName);

            // The lists are filled with handlers suppressed, so selecting the current language
            // does not call InitializeLanguage again.
            mDisableEvents = true;
            foreach (THLanguageOption language in Enum.GetValues(typeof(THLanguageOption)))
                mLanguageComboBox.Items.Add(language);
            mLanguageComboBox.SelectedItem = mGame.GetLanguage();
            // Style items are enum names stored as strings; UpdateDialoguePanel selects them by
            // ToString and the style handler parses them back.
            foreach (string style in Enum.GetNames(typeof(THCutsceneDialogueStyle)))
                mStyleComboBox.Items.Add(style);
            mDisableEvents = false;

            // With nothing selected, this only disables the dialogue panel.
            UpdateDialoguePanel();
        }

        #region Layout

        /// <summary>
        /// Builds every control in code and wires its change handler; the handlers do nothing
        /// before data loads, because they check mSelectedEvent or mDisableEvents.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Cutscene Editor";
            Size = new Size(1320, 720);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);

            mCutsceneListBox = new ListBox();
            mCutsceneListBox.Dock = DockStyle.Left;
            mCutsceneListBox.Width = 220;
            mCutsceneListBox.IntegralHeight = false;
            mCutsceneListBox.SelectedIndexChanged += new EventHandler(mCutsceneListBox_SelectedIndexChanged);

            FlowLayoutPanel toolPanel = new FlowLayoutPanel();
            toolPanel.Dock = DockStyle.Top;
            toolPanel.Height = 30;
            toolPanel.FlowDirection = FlowDirection.LeftToRight;

            Label languageLabel = new Label();
            languageLabel.Text = "Language";
            languageLabel.AutoSize = true;
            languageLabel.Margin = new Padding(3, 8, 3, 0);
            mLanguageComboBox = new ComboBox();
            mLanguageComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mLanguageComboBox.SelectedIndexChanged += new EventHandler(mLanguageComboBox_SelectedIndexChanged);

            mSaveButton = new Button();
            mSaveButton.Text = "Save...";
            mSaveButton.Click += new EventHandler(mSaveButton_Click);

            toolPanel.Controls.Add(languageLabel);
            toolPanel.Controls.Add(mLanguageComboBox);
            toolPanel.Controls.Add(mSaveButton);

            mDialoguePanel = new FlowLayoutPanel();
            mDialoguePanel.Dock = DockStyle.Top;
            mDialoguePanel.Height = 30;

            mCharacterTextBox = new TextBox();
            mCharacterTextBox.Width = 120;
            mCharacterTextBox.TextChanged += new EventHandler(mCharacterTextBox_TextChanged);
            mStyleComboBox = new ComboBox();
            mStyleComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            mStyleComboBox.SelectedIndexChanged += new EventHandler(mStyleComboBox_SelectedIndexChanged);
            mShowWindowCheckBox = new CheckBox();
            mShowWindowCheckBox.Text = "Window";
            mShowWindowCheckBox.AutoSize = true;
            mShowWindowCheckBox.CheckedChanged += new EventHandler(mShowWindowCheckBox_CheckedChanged);
            mDoTeletypeCheckBox = new CheckBox();
            mDoTeletypeCheckBox.Text = "Teletype";
            mDoTeletypeCheckBox.AutoSize = true;
            mDoTeletypeCheckBox.CheckedChanged += new EventHandler(mDoTeletypeCheckBox_CheckedChanged);
            mPlayTeletypeSoundCheckBox = new CheckBox();
            mPlayTeletypeSoundCheckBox.Text = "Teletype sound";
            mPlayTeletypeSoundCheckBox.AutoSize = true;
            mPlayTeletypeSoundCheckBox.CheckedChanged += new EventHandler(mPlayTeletypeSoundCheckBox_CheckedChanged);
            mTailLengthUpDown = new NumericUpDown();
            mTailLengthUpDown.Width = 54;
            mTailLengthUpDown.DecimalPlaces = 1;
            mTailLengthUpDown.Maximum = 1000;
            mTailLengthUpDown.ValueChanged += new EventHandler(mTailLengthUpDown_ValueChanged);
            mTailRadiusUpDown = new NumericUpDown();
            mTailRadiusUpDown.Width = 54;
            mTailRadiusUpDown.DecimalPlaces = 1;
            mTailRadiusUpDown.Maximum = 1000;
            mTailRadiusUpDown.ValueChanged += new EventHandler(mTailRadiusUpDown_ValueChanged);

            mDialoguePanel.Controls.Add(MakeLabel("Character"));
            mDialoguePanel.Controls.Add(mCharacterTextBox);
            mDialoguePanel.Controls.Add(MakeLabel("Style"));
            mDialoguePanel.Controls.Add(mStyleComboBox);
            mDialoguePanel.Controls.Add(mShowWindowCheckBox);
            mDialoguePanel.Controls.Add(mDoTeletypeCheckBox);
            mDialoguePanel.Controls.Add(mPlayTeletypeSoundCheckBox);
            mDialoguePanel.Controls.Add(MakeLabel("Tail length"));
            mDialoguePanel.Controls.Add(mTailLengthUpDown);
            mDialoguePanel.Controls.Add(MakeLabel("Tail radius"));
            mDialoguePanel.Controls.Add(mTailRadiusUpDown);

            mEventsFlowLayoutPanel = new FlowLayoutPanel();
            mEventsFlowLayoutPanel.Dock = DockStyle.Fill;
            mEventsFlowLayoutPanel.FlowDirection = FlowDirection.TopDown;
            mEventsFlowLayoutPanel.WrapContents = false;
            mEventsFlowLayoutPanel.AutoScroll = true;

            // Fill first, then the docked edges, so the fill panel takes the space left over.
            Controls.Add(mEventsFlowLayoutPanel);
            Controls.Add(mDialoguePanel);
            Controls.Add(toolPanel);
            Controls.Add(mCutsceneListBox);

            FormClosed += new FormClosedEventHandler(THCutsceneEditor_FormClosed);
        }

        /// <summary>
        /// Uses the same top margin as the language label.
        /// </summary>
        private static Label MakeLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.Margin = new Padding(3, 8, 3, 0);
            return label;
        }

        #endregion

        #region Event rows

        /// <summary>
        /// Replaces every row with one new THCutsceneEventControl per event of the current
        /// cutscene, in list order, or leaves the panel empty when none is chosen.
        /// </summary>
        private void RebuildEventRows()
        {
            // The old rows are copied out first because Clear only detaches them; they are
            // disposed only after the new rows are in place.
            List<Control> oldRows = new List<Control>();
            foreach (Control row in mEventsFlowLayoutPanel.Controls)
                oldRows.Add(row);

            // Suspending layout means adding many rows triggers one layout pass, at ResumeLayout.
            mEventsFlowLayoutPanel.SuspendLayout();
            mEventsFlowLayoutPanel.Controls.Clear();
            if (mCutsceneData != null)
            {
                foreach (THCutsceneEventData eventData in mCutsceneData.mEvents)
                    mEventsFlowLayoutPanel.Controls.Add(new THCutsceneEventControl(mCutsceneData, eventData));
            }
            mEventsFlowLayoutPanel.ResumeLayout(true);

            foreach (Control row in oldRows)
                row.Dispose();

            // The new rows start unhighlighted, so the selection is marked again.
            HighlightSelectedRow();
        }

        /// <summary>
        /// Rebuilding from inside a row's own handler would dispose the row while it is still
        /// raising the event, so the rebuild waits for the message loop.
        /// </summary>
        private void RequestRebuildEventRows()
        {
            BeginInvoke(new MethodInvoker(RebuildEventRows));
        }

        private void HighlightSelectedRow()
        {
            foreach (Control row in mEventsFlowLayoutPanel.Controls)
            {
                // The null check keeps rows from being highlighted when nothing is selected.
                if (row.Tag == mSelectedEvent && mSelectedEvent != null)
                    row.BackColor = SystemColors.Highlight;
                else
                    row.BackColor = SystemColors.Control;
            }
        }

        #endregion

        #region Called by THCutsceneEventControl

        /// <summary>
        /// Appends a page copied from the event's last page, or built from null when there are no
        /// pages, then selects both event and page.
        /// </summary>
        internal void AddNewPage(THCutsceneDialogueEventData eventData)
        {
            if (eventData == null)
                return;
            // Data read without pages has a null list, which is created here.
            if (eventData.mPages == null)
                eventData.mPages = new List<THCutscenePage>();

            THCutscenePage lastPage = eventData.mPages.Count > 0 ? eventData.mPages[eventData.mPages.Count - 1] : null;
            THCutscenePage page = new THCutscenePage(lastPage);
            page.mTextKey = CreateTextKey();
            // The empty entry is added at once so CreateTextKey treats the key as used and the
            // page has text to show.
            mGame.GetDialogueText().AddEntry(page.mTextKey, "");
            eventData.mPages.Add(page);

            // SelectCutsceneEvent clears mSelectedPage and reloads the preview, so SelectPage must
            // come after it.
            SelectCutsceneEvent(eventData);
            SelectPage(page);
        }

        internal void SelectCutsceneEvent(THCutsceneEventData eventData)
        {
            // The page selection is dropped because it belonged to the previous event.
            mSelectedEvent = eventData;
            mSelectedPage = null;
            HighlightSelectedRow();
            UpdateDialoguePanel();
            PreviewSelectedEvent();
        }

        internal void SelectPage(THCutscenePage page)
        {
            // The page is recorded even with no matching preview, so PreviewSelectedEvent can
            // apply it later.
            mSelectedPage = page;
            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.LoadPage(page);
        }

        internal void OnPageTextUpdated(THCutscenePage page)
        {
            // Only a preview of the selected event hears about the edit.
            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.OnPageTextUpdated(page);
        }

        /// <summary>
        /// Inserts a new event of the given type after previousEvent. A new dialogue event takes
        /// its settings from the closest dialogue event before it and starts with one empty page.
        /// </summary>
        internal void AddNewCutsceneEvent(THCutsceneEventType type, THCutsceneEventData previousEvent)
        {
            if (mCutsceneData == null)
                return;

            // IndexOf gives -1 for a null or absent previousEvent, which puts the new event at 0;
            // previousEvent at index 2 gives index 3.
            int index = mCutsceneData.mEvents.IndexOf(previousEvent) + 1;

            THCutsceneEventData newEvent;
            switch (type)
            {
                case THCutsceneEventType.DIALOGUE:
                {
                    THCutsceneDialogueEventData template = null;
                    // Walks backward from previousEvent's own position and stops at the first
                    // dialogue event it finds.
                    for (int i = index - 1; i >= 0 && template == null; --i)
                        template = mCutsceneData.mEvents[i] as THCutsceneDialogueEventData;

                    THCutsceneDialogueEventData dialogueEvent = template != null ? new THCutsceneDialogueEventData(template) : new THCutsceneDialogueEventData();
                    // The page list is replaced, so the new event does not keep the template's
                    // list; only the template's first page is copied.
                    dialogueEvent.mPages = new List<THCutscenePage>();
                    THCutscenePage templatePage = (template != null && template.mPages != null && template.mPages.Count > 0) ? template.mPages[0] : null;
                    THCutscenePage page = new THCutscenePage(templatePage);
                    page.mTextKey = CreateTextKey();
                    mGame.GetDialogueText().AddEntry(page.mTextKey, "");
                    dialogueEvent.mPages.Add(page);
                    newEvent = dialogueEvent;
                    break;
                }
                case THCutsceneEventType.CHAR_MOVEMENT:
                    newEvent = new THCutsceneCharMovementEventData();
                    break;
                // Both animation types share one data class; mType, set below, tells them apart.
                case THCutsceneEventType.CHAR_PLAY_ANIM:
                case THCutsceneEventType.CHAR_QUEUE_ANIM:
                    newEvent = new THCutsceneCharAnimationEventData();
                    break;
                default:
                    newEvent = new THCutsceneEventData();
                    break;
            }
            newEvent.mType = type;
            // The character is inherited only when the new data has none, so a dialogue template's
            // character takes priority.
            if (previousEvent != null && newEvent.mCharacter == null)
                newEvent.mCharacter = previousEvent.mCharacter;

            mCutsceneData.mEvents.Insert(index, newEvent);
            mSelectedEvent = newEvent;
            mSelectedPage = null;
            // The rebuild is deferred because this is normally reached from a row's own handler.
            RequestRebuildEventRows();
            UpdateDialoguePanel();
            PreviewSelectedEvent();
        }

        internal void DeleteEvent(THCutsceneEventData eventData)
        {
            if (mCutsceneData == null)
                return;

            // Remove does nothing if the event is not in the list.
            mCutsceneData.mEvents.Remove(eventData);
            if (mSelectedEvent == eventData)
            {
                mSelectedEvent = null;
                mSelectedPage = null;
                // The preview may still show the deleted event, so it is restarted empty.
                EndPreview();
                UpdateDialoguePanel();
            }
            // Deferred for the same reason as in AddNewCutsceneEvent.
            RequestRebuildEventRows();
        }

        #endregion

        #region In-game mouse (forwarded by DalviLin.UpdateMouse)

        /// <summary>
        /// A press inside the previewed dialogue window starts dragging it. With a movement event
        /// selected, a press sets its destination to the world position.
        /// </summary>
        internal void OnInGameMouseClick(int x, int y, int worldX, int worldY)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            // While a dialogue event is previewed, a click never falls through to the movement
            // case, even outside the window, because of the return.
            if (dialogueData != null && GetPreviewDialogueEvent() != null)
            {
                // Left and top edges count as inside but right and bottom do not: with mX 100 and
                // mWidth 200, x from 100 to 299 hits.
                if (x >= dialogueData.mX && x < dialogueData.mX + dialogueData.mWidth && y >= dialogueData.mY && y < dialogueData.mY + dialogueData.mHeight)
                {
                    mDraggingWindow = true;
                    mDragOffsetX = x - dialogueData.mX;
                    mDragOffsetY = y - dialogueData.mY;
                }
                return;
            }

            // Movement destinations take world coordinates, while the window uses the screen x and
            // y.
            THCutsceneCharMovementEventData movementData = mSelectedEvent as THCutsceneCharMovementEventData;
            if (movementData != null)
            {
                movementData.mDestX = worldX;
                movementData.mDestY = worldY;
            }
        }

        internal void OnInGameMouseRelease(int x, int y, int worldX, int worldY)
        {
            // Any release ends a drag, wherever the mouse is.
            mDraggingWindow = false;
        }

        /// <summary>
        /// The dialogue event reads its bounds from the data every frame, so moving the data moves
        /// the window.
        /// </summary>
        internal void OnInGameMouseMove(int x, int y, int worldX, int worldY, bool pressed)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            // Requiring pressed as well stops the window following the mouse if a release never
            // arrives.
            if (mDraggingWindow && pressed && dialogueData != null)
            {
                // With an offset of (30, 10) and the mouse at (200, 90), the window moves to (170,
                // 80).
                dialogueData.mX = x - mDragOffsetX;
                dialogueData.mY = y - mDragOffsetY;
            }
        }

        #endregion

        #region Preview

        /// <summary>
        /// Loads the selected event into the preview state, creating that state for the selected
        /// cutscene first. The preview needs gameplay, since events act on the room's characters.
        /// </summary>
        private void PreviewSelectedEvent()
        {
            // Outside gameplay the selection still changes but nothing is previewed.
            if (mSelectedEvent == null || mCutsceneData == null || !DalviLin.IsGameplay())
                return;

            if (mPreviewState == null)
            {
                // The state unloads its content manager when it shuts down, so it gets its own.
                ContentManager previewContent = new ContentManager(mContent.ServiceProvider, mContent.RootDirectory);
                // The state is built for the whole current cutscene; changing cutscene calls
                // EndPreview, so the next preview builds a new one.
                mPreviewState = new THEditorCutsceneState(mCutsceneData, previewContent, null);
                mGame.AddUIState(mPreviewState);
            }

            mPreviewEvent = mPreviewState.LoadEvent(mSelectedEvent);
            // Reapplies the remembered page to the event just loaded.
            if (mSelectedPage != null)
                SelectPage(mSelectedPage);
        }

        private void EndPreview()
        {
            // With no preview, only the fields are reset; clearing the drag flag keeps a drag from
            // outliving its window.
            if (mPreviewState != null)
                mPreviewState.EndCutscene();
            mPreviewState = null;
            mPreviewEvent = null;
            mDraggingWindow = false;
        }

        /// <summary>
        /// The previewed dialogue event, when it is the selected one.
        /// </summary>
        private THCutsceneDialogueEvent GetPreviewDialogueEvent()
        {
            THCutsceneDialogueEvent dialogueEvent = mPreviewEvent as THCutsceneDialogueEvent;
            // Comparing the data by reference keeps edits from reaching a preview left over from
            // an earlier selection.
            if (dialogueEvent != null && dialogueEvent.GetEventData() == mSelectedEvent)
                return dialogueEvent;
            return null;
        }

        #endregion

        #region Dialogue settings

        private void UpdateDialoguePanel()
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            // A selection that is not a dialogue event only disables the panel, which keeps
            // showing the old values.
            mDialoguePanel.Enabled = dialogueData != null;
            if (dialogueData == null)
                return;

            // Assigning Text, Checked and Value raises the change handlers; the flag makes them
            // return without writing anything back.
            mDisableEvents = true;
            mCharacterTextBox.Text = dialogueData.mCharacter ?? "";
            mStyleComboBox.SelectedItem = dialogueData.mStyle.ToString();
            mShowWindowCheckBox.Checked = dialogueData.mShowWindow;
            mDoTeletypeCheckBox.Checked = dialogueData.mDoTeletype;
            mPlayTeletypeSoundCheckBox.Checked = dialogueData.mPlayTeletypeSound;
            // Both values must lie within the controls' range of 0 to 1000, since NumericUpDown
            // throws when Value is set outside its range.
            mTailLengthUpDown.Value = (decimal)dialogueData.mTailLength;
            mTailRadiusUpDown.Value = (decimal)dialogueData.mTailRadius;
            mDisableEvents = false;
        }

        private void mCharacterTextBox_TextChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            // Routed through the preview event when it shows the selected event; otherwise written
            // into the data.
            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.SetCharacter(mCharacterTextBox.Text);
            else
                dialogueData.mCharacter = mCharacterTextBox.Text;
        }

        private void mStyleComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            // Unlike the character and checkbox handlers, this writes the data first and then
            // passes the value to the preview.
            dialogueData.mStyle = (THCutsceneDialogueStyle)Enum.Parse(typeof(THCutsceneDialogueStyle), mStyleComboBox.SelectedItem.ToString());
            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.SetDialogueStyle(dialogueData.mStyle);
        }

        private void mShowWindowCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.SetShowWindow(mShowWindowCheckBox.Checked);
            else
                dialogueData.mShowWindow = mShowWindowCheckBox.Checked;
        }

        private void mDoTeletypeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.SetDoTeletype(mDoTeletypeCheckBox.Checked);
            else
                dialogueData.mDoTeletype = mDoTeletypeCheckBox.Checked;
        }

        private void mPlayTeletypeSoundCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.SetPlayTeletypeSound(mPlayTeletypeSoundCheckBox.Checked);
            else
                dialogueData.mPlayTeletypeSound = mPlayTeletypeSoundCheckBox.Checked;
        }

        private void mTailLengthUpDown_ValueChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            // The data changes before the preview is told, because OnTailLengthChanged takes no
            // value.
            dialogueData.mTailLength = (float)mTailLengthUpDown.Value;
            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.OnTailLengthChanged();
        }

        private void mTailRadiusUpDown_ValueChanged(object sender, EventArgs e)
        {
            THCutsceneDialogueEventData dialogueData = mSelectedEvent as THCutsceneDialogueEventData;
            if (mDisableEvents || dialogueData == null)
                return;

            // Same order as the tail length handler, for the same reason.
            dialogueData.mTailRadius = (float)mTailRadiusUpDown.Value;
            THCutsceneDialogueEvent dialogueEvent = GetPreviewDialogueEvent();
            if (dialogueEvent != null)
                dialogueEvent.OnTailRadiusChanged();
        }

        #endregion

        #region Form handlers

        private void mCutsceneListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int index = mCutsceneListBox.SelectedIndex;
            // The old cutscene's preview ends before mCutsceneData changes, and both selections
            // are cleared so no event from the old cutscene stays selected.
            EndPreview();
            mSelectedEvent = null;
            mSelectedPage = null;
            // SelectedIndex -1 means no cutscene is chosen.
            mCutsceneData = index >= 0 ? mGame.GetCutsceneFactory().GetCutscenes()[index] : null;
            RebuildEventRows();
            UpdateDialoguePanel();
        }

        /// <summary>
        /// Switches the game's language, so the rows and the preview show the text of that
        /// language and edits go into it.
        /// </summary>
        private void mLanguageComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (mDisableEvents)
                return;

            // The items are boxed THLanguageOption values, so the cast back is direct.
            mGame.InitializeLanguage((THLanguageOption)mLanguageComboBox.SelectedItem);
            // The panel holds only event rows, and the typed foreach depends on that.
            foreach (THCutsceneEventControl row in mEventsFlowLayoutPanel.Controls)
                row.OnLanguageChanged();
            // Uses mPreviewEvent directly, not GetPreviewDialogueEvent, so a preview that no
            // longer matches the selection also refreshes its text.
            THCutsceneDialogueEvent dialogueEvent = mPreviewEvent as THCutsceneDialogueEvent;
            if (dialogueEvent != null)
                dialogueEvent.OnLanguageChanged();
        }

        /// <summary>
        /// Writes Dialogue.xml, Dialogue.csv (every dialogue text entry) and DialogueByCutscene.csv
        /// (the keys in cutscene order, for translators) into the chosen folder.
        /// </summary>
        private void mSaveButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Folder for Dialogue.xml and the dialogue CSV files";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // Every cutscene from the factory is written, in factory order, not only the
                // selected one.
                List<THCutsceneData> cutscenes = mGame.GetCutsceneFactory().GetCutscenes();
                THCutsceneDataList cutsceneList = new THCutsceneDataList();
                // The live list is wrapped in the root type so the file's root element is
                // THCutscenes.
                cutsceneList.mCutscenes = cutscenes;
                THXMLDataLoader.Serialize(Path.Combine(dialog.SelectedPath, "Dialogue.xml"), cutsceneList);

                THTextManager dialogueText = mGame.GetDialogueText();
                dialogueText.ExportCSV(Path.Combine(dialog.SelectedPath, "Dialogue.csv"));
                dialogueText.ExportDialogueCSV(cutscenes, Path.Combine(dialog.SelectedPath, "DialogueByCutscene.csv"));
            }
        }

        private void THCutsceneEditor_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The preview is ended before the game is told that the editor has closed.
            EndPreview();
            mGame.OnEditorClosed(this);
        }

        #endregion

        /// <summary>
        /// A text key for a new page: the cutscene name and a number, upper case as the text
        /// tables expect, not yet used by any entry.
        /// </summary>
        private string CreateTextKey()
        {
            THTextManager dialogueText = mGame.GetDialogueText();
            // For cutscene "intro" the prefix is "INTRO_"; with INTRO_0 and INTRO_1 already taken,
            // the key returned is INTRO_2.
            string prefix = (mCutsceneData != null ? mCutsceneData.mName : "DLG").ToUpperInvariant() + "_";
            int number = 0;
            // The search starts at 0 every time, so the lowest free number is taken, including
            // gaps.
            while (dialogueText.ContainsKey(prefix + number))
                ++number;
            return prefix + number;
        }
    }
}
