/*
 * Runs a skill-buying window. The constructor keeps only the skill categories the save has
 * unlocked and builds a list of visible skills for each. Initialize places the category labels in
 * a column, and each category's skill icons, connector lines and cost labels to the right of it.
 * GetInput drives a three-state machine: choose a category, choose a skill, confirm a purchase.
 * SetCategory shows only the chosen category's widgets, and UpdateSkillColors recolors them from
 * the save data. Initialize must run before any input, because SetState uses the category cursor
 * that Initialize creates.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex{
	class THSkillWindow : THWindow{
		/// <summary>
		/// SELECT_CATEGORY moves the category cursor, SELECT_SKILL moves the current category's
		/// skill cursor, and BUY_SKILL waits for the confirm box to close.
		/// </summary>
		enum THSkillWindowState
		{
			SELECT_CATEGORY,
			SELECT_SKILL,
			BUY_SKILL
		}
    /// <summary>
    /// The lists are parallel by index: cursor stop i, mConnectorLines[i] and mCostText[i] all
    /// belong to mVisibleSkills[i]. A connector entry is null for a skill with no required skill.
    /// </summary>
    class THSkillCategoryUI
    {
      public List<THSkillData> mVisibleSkills;
      public THNearestCursorGroup mCursorGroup;
      public List<THUITexturedQuad> mConnectorLines;
      public List<THTextBlock> mCostText;
    }
    /// <summary>
    /// One entry per unlocked category, at the same index as in mCategories.
    /// </summary>
    List<THSkillCategoryUI> mSkillCategoryUIs = new List<THSkillCategoryUI>();

		THSkillWindowState mState;
		THSequentialCursorGroup mCategoryCursorGroup;	//< category cursor group.
		List<THTextBlock> mCategoryText = new List<THTextBlock>();
		List<THUISprite> mSkillSprites = new List<THUISprite>();

		THTextBlock mNameText;
		THTextBlock mDescriptiveText;
		THTextBlock mApocalypsePointsText;

		THUISprite mCategoryCursor;

		THMessageBox mConfirmBox;

		//State
		List<THSkillData> mSkills;
		List<THSkillCategory> mCategories;
		int mCategoryIndex;
		THSkillData mHighlightedSkill;
		string mHighlightedCategory;

		const int ICON_WIDTH = 16;
    const int ICON_SPACING = 8;
    const int FRAME_BORDER = 8;
    const int ICON_ORIGIN_X = 8;
    const int ICON_ORIGIN_Y = 15;
    /// <summary>
    /// Holds (8, 15). It is added to the start of each skill row and subtracted when placing a
    /// connector line.
    /// </summary>
    Vector2 ICON_ORIGIN = new Vector2(ICON_SPACING, ICON_WIDTH - 1);

		const int CATEGORIES_X = 24;
		const int CATEGORIES_Y = 32;
		const int DEFAULT_CATEGORIES_WIDTH = 80;

		internal static Color AVAILABLE_COLOR = new Color(0, 104, 121);
		internal static Color UNAVAILABLE_COLOR = new Color(226, 80, 80);

    const int FRAME_ACQUIRED = 0;
    const int FRAME_AVAILABLE = 1;
    const int FRAME_UNAVAILABLE = 2;

		const int DEFAULT_SKILLS_X = 104;
		const int SKILLS_Y = 32;
		const int SKILLS_WIDTH = 272;
		const int SKILLS_HEIGHT = 128;
    const int APOCALYPSE_NODE_X = 24;
    const int APOCALYPSE_NODE_Y = 144;

		public THSkillWindow(ContentManager content, RectangleF bounds, bool startOpen) : 
		base(content, bounds, startOpen, false) {
			//Style the window frame	
			SetStyle(1, 
			DalviLin.mGame.GetGameConstants().mFrameOuterBorderColor,
			DalviLin.mGame.GetGameConstants().mFrameOuterBGColor,
			THWindowOpenCloseStyle.VERTICAL_ROLLOUT,
			THWindowOpenCloseStyle.VERTICAL_ROLLOUT);

			// Doubles the default open and close speed.
			mWindowFrame.SetOpenCloseRate(mWindowFrame.GetOpenRate() * 2.0f);

			mCategoryCursorGroup = new THSequentialCursorGroup(this);

			//Create name text block
			mNameText = new THTextBlock(DalviLin.mGame.GetMediumFont(), 
			"", new Vector2(ICON_SPACING, bounds.Height - 48), 
			(int)bounds.Width - ICON_WIDTH, false, 1.0f);
			// The name sits 48 px above the window bottom and the description 32 px above it. Both
			// start 8 px from the left, are 16 px narrower than the window and are centred.
			mNameText.SetAlignment(THTextAlignment.Center);
			AddComponent(mNameText);

			mDescriptiveText = new THTextBlock(DalviLin.mGame.GetMediumFont(), "", 
			new Vector2(ICON_SPACING, bounds.Height - 32), 
			(int)bounds.Width - ICON_WIDTH, false, 1.0f);
			mDescriptiveText.SetAlignment(THTextAlignment.Center);
			mDescriptiveText.SetColor(DalviLin.mGame.GetGameConstants().mLabelColor);
			AddComponent(mDescriptiveText);

			//Load skill trees from data
			THSkillTreeData skillData = DalviLin.mGame.GetSkillManager().GetSkillTreeData();

      //Add category data.
      mCategories = new List<THSkillCategory>();
			THSaveData saveData = DalviLin.mGame.GetCurrentSave();
			// A category is kept when it has no required item or the save has that item. From here
			// on, every category index refers to this filtered list.
			foreach(var category in skillData.mSkillCategories)
			{
				if(string.IsNullOrEmpty(category.mRequiredItem) 
				|| saveData.IsItemAcquired(category.mRequiredItem))
				{
					mCategories.Add(category);
				}
			}
			//For each category get non-hidden skills.
      for(int i = 0; i < mCategories.Count; ++i)
			{
				var categoryUI = new THSkillCategoryUI();
        categoryUI.mCursorGroup = new THNearestCursorGroup(this);
        categoryUI.mCursorGroup.SetEnableDisableSelections(false);
        categoryUI.mCursorGroup.Initialize("WeaponSelectCursor");
        categoryUI.mConnectorLines = new List<THUITexturedQuad>();
        categoryUI.mCostText = new List<THTextBlock>();
        // Needs mCategories to be filled already, since GetVisibleSkills indexes into it.
        categoryUI.mVisibleSkills = GetVisibleSkills(i);
        mSkillCategoryUIs.Add(categoryUI);
      }

			// Requires at least one unlocked category; with an empty list, index 0 throws.
			mSkills = mSkillCategoryUIs[mCategoryIndex].mVisibleSkills;

			//Get data
			float apocalypsePoints = DalviLin.mGame.GetCurrentSave().GetNumApocalypsePoints();

			//Node sprite & counter
			THSprite nodeSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), 
			DalviLin.mGame.GetItemFactory().GetDefaultTexture());
			nodeSprite.PlayAnimation("ApocalypseNodeS", true);
			nodeSprite.SetLockToBeat(true);

			THUISprite nodeSpriteUI = new THUISprite(nodeSprite, 
			new Vector2(APOCALYPSE_NODE_X, APOCALYPSE_NODE_Y));
			AddComponent(nodeSpriteUI);

			// "0.##" shows at most two decimals and drops trailing zeros, so 12.5 shows as "12.5"
			// and 3 shows as "3".
			string stringToDisplay = apocalypsePoints.ToString("0.##");

			//Number at end
			mApocalypsePointsText = new THTextBlock(DalviLin.mGame.GetMediumFont(), 
			stringToDisplay, new Vector2(APOCALYPSE_NODE_X + 8, APOCALYPSE_NODE_Y - 8), 32, false, 1.0f);
			// The count sits 8 px right of and 8 px above the node sprite, in a 32 px wide block.
			AddComponent(mApocalypsePointsText);
		}

		internal void Initialize()
		{
			DalviLin.mGame.SetGameplayPaused(true);

			// Creates the category cursor here. SetState at the end of this method needs
			// mCategoryCursor.
			mCategoryCursorGroup.Initialize("CursorSprite");
			mCategoryCursor = mCategoryCursorGroup.GetCursor();

			//Title
			THTextBlock title = new THTextBlock(DalviLin.mGame.GetMediumFont(), DalviLin.mGame.GetText().GetText("SKILLS_TITLE"), 
			new Vector2(ICON_SPACING, ICON_WIDTH), (int)mWindowFrame.GetFinalBounds().Width, false, 1.0f);
			title.SetAlignment(THTextAlignment.Center);
			AddComponent(title);

      //Categories.
      var currentSave = DalviLin.mGame.GetCurrentSave();
      int categoryColumnWidth = DEFAULT_CATEGORIES_WIDTH;
			// Labels are stacked down from (24, 32), each one placed its own height plus 8 px
			// below the previous label.
			Vector2 categoryLine = new Vector2(CATEGORIES_X, CATEGORIES_Y);
      for (int i = 0; i < mCategories.Count; ++i)
      {
				var categoryUI = mSkillCategoryUIs[i];
				var category = mCategories[i];
        string categoryName = "SKILLCATEGORY_" + category.mName + "_NAME";
        var categoryText = new THTextBlock(DalviLin.mGame.GetMediumFont(), 
         DalviLin.mGame.GetText().GetText(categoryName.ToUpperInvariant()), 
        categoryLine, categoryColumnWidth, false, 1.0f);
        categoryLine.Y += categoryText.GetBounds().Height + ICON_SPACING;

        //Adjust col width.
        categoryColumnWidth = (int)Math.Max(categoryColumnWidth, categoryText.GetBounds().Width);

        mCategoryCursorGroup.AddStop(categoryText);              
      }

      // Skills start 8 px right of the category column. With the default width of 80 this gives 24
      // + 80 + 8 = 112.
      int skillColumnX = CATEGORIES_X + categoryColumnWidth + ICON_SPACING;

			for(int categoryIndex = 0; 
			    categoryIndex < mCategories.Count; 
          categoryIndex++)
      {
				// Stops were added in category order, so stop i is category i's label.
				var categoryText = (THTextBlock)mCategoryCursorGroup.GetStop(categoryIndex);
				categoryText.SetWrapWidth(categoryColumnWidth, false);
				float categoryHeight = Math.Max(categoryText.GetBounds().Height, ICON_WIDTH);

        var categoryUI = mSkillCategoryUIs[categoryIndex];
        var visibleSkills = categoryUI.mVisibleSkills;

        //Skills - USE CURSOR GROUPS
        Vector2  v = new Vector2(skillColumnX, 8);
        // The first position is (skillColumnX + 8, 23).
        v += ICON_ORIGIN;

        int skillIndex = 0;

				for(int i = 0; i < visibleSkills.Count; i++)
				{
					var skill = visibleSkills[i];
					THSprite skillSprite = new THSprite(DalviLin.mGame.GetItemFactory().GetDefaultSpriteData(), 
          DalviLin.mGame.GetItemFactory().GetDefaultTexture());
					skillSprite.PlayAnimation("Skill" + skill.mType,true);
					skillSprite.SetPaused(true);

          THUITexturedQuad quad = null;
                    
          // A skill with a required skill continues the current row and moves 24 px right. Its 9
          // px by 1 px connector spans from v.X - 17 to v.X - 8, at v.Y - 9.
          if(!string.IsNullOrEmpty(skill.mRequiredSkill))
          {
            //Horizontal lines
            quad = new THUITexturedQuad();
            quad.SetTexture(DalviLin.mGraphics.GetBlankTexture());

            v.X += ICON_WIDTH + ICON_SPACING;

            Vector2 linePosition = v - ICON_ORIGIN;
            int width = ICON_SPACING + 1;
            quad.SetBounds(new RectangleF(linePosition.X - width, linePosition.Y + 6, width, 1));
          }
          else
          {
            // A skill with no required skill starts a new row 24 px lower, back at skillColumnX.
            // For example, a first skill with no requirement lands at (skillColumnX, 47).
            skillIndex = 0;
            //Skill has no requirements, then we just jump to the following column.
            v.X = skillColumnX;
            v.Y += ICON_WIDTH + ICON_SPACING;
          }

          // A null is added too, so connector indices stay aligned with the cost labels and cursor
          // stops.
          categoryUI.mConnectorLines.Add(quad);

          if (quad != null)
          {
            AddComponent(quad);
          }

					//Skill icon
					THUISprite txtSprite = new THUISprite(skillSprite, v);
					// The icon is added only as a stop of the category's cursor group. SetCategory
					// toggles that group's visibility.
					categoryUI.mCursorGroup.AddStop(txtSprite);

					//Cost below the icon.
          Vector2 costPosition = v;
					// The cost label sits 2 px right of and 5 px above the icon position.
					costPosition.X += 2;
					costPosition.Y -= 5;
					THTextBlock cost = new THTextBlock(DalviLin.mGame.GetSmallFont(), skill.mCost.ToString(), 
					costPosition, DEFAULT_CATEGORIES_WIDTH, false, 1.0f);
          categoryUI.mCostText.Add(cost);
					AddComponent(cost);

          skillIndex++;
				}
			}

			// Applies the starting category and state, which default to 0 and SELECT_CATEGORY.
			// This sets the initial visibility and texts.
			SetCategory(mCategoryIndex);
			SetState(mState);
		}

    /// <summary>
    /// Keeps a skill when its required item is empty or acquired. A skill whose required skill is
    /// "PREVIOUS" is also dropped when the skill before it in the full list was dropped, so a chain
    /// is hidden from its first missing link onward. For example, if A is shown, B is hidden by its
    /// item, and C and D are both "PREVIOUS", then C and D are hidden too.
    /// </summary>
    private List<THSkillData> GetVisibleSkills(int category)
    {
      var allSkills = mCategories[category].mSkills;
      List<THSkillData> visibleSkills = new List<THSkillData>();

      //create a list of non-hidden skills.
      var saveData = DalviLin.mGame.GetCurrentSave();
      bool lastSkillIncluded = true;
      for (int i = 0; i < allSkills.Count; ++i)
      {
        var skill = allSkills[i];

        //Evaluate requiredItem.
        string requirementText = skill.mRequiredItem;
        bool available = string.IsNullOrEmpty(requirementText) || saveData.IsItemAcquired(requirementText);
                
        // Because of this rule, a kept "PREVIOUS" skill's predecessor in the full list is also the
        // entry just before it in the visible list, which CanBuy relies on.
        if (available && (lastSkillIncluded || skill.mRequiredSkill != "PREVIOUS"))
        {
          visibleSkills.Add(skill);
          lastSkillIncluded = true;
        }
        else
        {
          lastSkillIncluded = false;
        }
      }
      return visibleSkills;
    }

		/// <summary>
		/// Hides the cost labels, connectors and cursor group of every category except the chosen
		/// one. It then shows that group with its cursor hidden, because only SELECT_SKILL shows
		/// the skill cursor.
		/// </summary>
		void SetCategory(int index)
		{
			mCategoryIndex = index;
			mHighlightedCategory = mCategories[index].mName;
			mSkills = mSkillCategoryUIs[index].mVisibleSkills;
      // Requires the category to have at least one visible skill.
      mHighlightedSkill = mSkills[0];

      for(int i = 0; i < mSkillCategoryUIs.Count; ++i)
      {
        var group = mSkillCategoryUIs[i];
        group.mCursorGroup.SetVisible(false);
                
        if (i == index)
        {
          //Visible.
          for(int j = 0; j < group.mCostText.Count; ++j)
          {
            group.mCostText[j].SetVisible(true);

            if (group.mConnectorLines[j] != null)
            {
              group.mConnectorLines[j].SetVisible(true);
            }
          }
        }
        else
        {
          //Invisible.
          for(int j = 0; j < group.mCostText.Count; ++j)
          {
            group.mCostText[j].SetVisible(false);
          
            if (group.mConnectorLines[j] != null)
            {
              group.mConnectorLines[j].SetVisible(false);
            }
          }
        }
      }      

      mSkillCategoryUIs[index].mCursorGroup.SetVisible(true);
			mSkillCategoryUIs[index].mCursorGroup.GetCursor().SetVisible(false);
			
			mNameText.SetText(DalviLin.mGame.GetText().GetText("SKILLCATEGORY_" + mHighlightedCategory.ToUpperInvariant() + "_NAME"));
			mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText("SKILLCATEGORY_" + mHighlightedCategory.ToUpperInvariant() + "_DESCRIPTION"));
      
      UpdateSkillColors();
		}

		/// <summary>
		/// Sets each icon's frame: 0 if acquired, 1 if CanBuy passes, otherwise 2. Connectors and
		/// cost labels turn red only in the last case. Relies on stop i matching mSkills[i].
		/// </summary>
		void UpdateSkillColors()
		{
			THSaveData saveData = DalviLin.mGame.GetCurrentSave();

      THSkillCategoryUI categoryUI = mSkillCategoryUIs[mCategoryIndex];

			for(int i = 0; i < mSkills.Count; ++i)
			{
				THSkillData skill = mSkills[i];

        var sprite = (THUISprite)categoryUI.mCursorGroup.GetStop(i);

        var line = categoryUI.mConnectorLines[i];
        var costLabel = categoryUI.mCostText[i];

				if(saveData.IsSkillAcquired(skill.mName))
				{
          sprite.GetSprite().SetFrameIndex(FRAME_ACQUIRED);
					if(line != null) line.SetColor(AVAILABLE_COLOR);
					costLabel.SetColor(Color.White);
				}
				else if(CanBuy(i))
				{
					//Skill is not owned, but available.
          sprite.GetSprite().SetFrameIndex(FRAME_AVAILABLE);
					if(line != null) line.SetColor(AVAILABLE_COLOR);
					costLabel.SetColor(Color.White);
				}
				else
				{
					//Skill is not owned and unavailable.
          sprite.GetSprite().SetFrameIndex(FRAME_UNAVAILABLE);
					if(line != null) line.SetColor(UNAVAILABLE_COLOR);
					costLabel.SetColor(UNAVAILABLE_COLOR);
				}
			}
		}

		/// <summary>
		/// BUY_SKILL changes nothing on screen; it only records the state.
		/// </summary>
		void SetState(THSkillWindowState state)
		{
			mState = state;

		  switch(state)
		  {
		  case THSkillWindowState.SELECT_CATEGORY:
		  	{
		  		mCategoryCursor.SetVisible(true);

				  for(int i = 0; i < mSkillCategoryUIs.Count; ++i)
				  {
				  	mSkillCategoryUIs[i].mCursorGroup.GetCursor().SetVisible(false);
				  }

		  		mNameText.SetText(DalviLin.mGame.GetText().GetText("SKILLCATEGORY_" + mHighlightedCategory.ToUpperInvariant() + "_NAME"));
		  		mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText("SKILLCATEGORY_" + mHighlightedCategory.ToUpperInvariant() + "_DESCRIPTION"));
		  	}
		  	break;

		  case THSkillWindowState.SELECT_SKILL:
		  	mCategoryCursor.SetVisible(false);
				mSkillCategoryUIs[mCategoryIndex].mCursorGroup.GetCursor().SetVisible(true);

		  	mNameText.SetText(DalviLin.mGame.GetText().GetText("SKILL_" + mHighlightedSkill.mType.ToUpperInvariant() + "_NAME"));
		  	mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText("SKILL_" + mHighlightedSkill.mType.ToUpperInvariant() + "_DESCRIPTION"));
		  	break;
		  }
		}

		/// <summary>
		/// "PREVIOUS" resolves to the entry just before this one in the visible list. The test
		/// passes when the requirement is empty or acquired and the points cover the cost. For
		/// example, a cost of 3 with 2.5 points fails. It does not check whether the skill itself
		/// is already owned; both callers check that first.
		/// </summary>
		bool CanBuy(int index)
		{
			THSkillData skill = mSkills[index];
			THSaveData saveData = DalviLin.mGame.GetCurrentSave();

			//Get required skill.
			string requirement = null;

			if(skill.mRequiredSkill == "PREVIOUS")
			{
				requirement = mSkills[index - 1].mName;
			}
			else
			{
				requirement = skill.mRequiredSkill;
			}

			if(string.IsNullOrEmpty(requirement) || saveData.IsSkillAcquired(requirement))
			{
				if(saveData.GetNumApocalypsePoints() >= skill.mCost)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Records the skill and deducts its cost, then refreshes the icon and the point text.
		/// UpdateSkillColors runs afterwards, so skills that depend on this one can turn available.
		/// The index is the skill cursor's current index, which matches its current stop.
		/// </summary>
		void BuySkill(int index)
		{
			THSkillData skill = mSkills[index];
			THSaveData saveData = DalviLin.mGame.GetCurrentSave();

			saveData.AcquireSkill(skill);
			saveData.SubtractApocalypsePoints(skill.mCost);

			//Update icon - set animation frame to zero
			var currentStop = (THUISprite)mSkillCategoryUIs[mCategoryIndex].mCursorGroup.GetCurrentStop();
			currentStop.GetSprite().SetFrameIndex(FRAME_ACQUIRED);

			string pointsText = saveData.GetNumApocalypsePoints().ToString("0.##");
			mApocalypsePointsText.SetText(pointsText);

			UpdateSkillColors();

			DalviLin.mGame.mAudio.mGenericConfirmSound.Play();
		}

		/// <summary>
		/// Returns true only when cancel or Map is pressed while choosing a category, telling the
		/// caller to close the window. Every other path returns false.
		/// </summary>
		public bool GetInput(float elapsedFrames)
		{
			switch(mState)
			{
			case THSkillWindowState.SELECT_CATEGORY:
				{
					if(DalviLin.mGame.mInput.CancelDepressed() ||
           DalviLin.mGame.mInput.ActionDepressed(THInputActions.Map))
					{
						return true;
					}

					// The index is read before and after the update to detect cursor movement.
					int prevIndex = mCategoryCursorGroup.GetCurrentIndex();
					mCategoryCursorGroup.Update(elapsedFrames);

					if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
					{
						// OK takes priority in this frame, so a category change in the same frame
						// is not applied here.
						SetState(THSkillWindowState.SELECT_SKILL);
					}
					else
					{
						int currentIndex = mCategoryCursorGroup.GetCurrentIndex();
						if(currentIndex != prevIndex)
						{
              SetCategory(currentIndex);
						}
					}
				}
				break;

			case THSkillWindowState.SELECT_SKILL:
        {
          if(DalviLin.mGame.mInput.CancelDepressed() ||
             DalviLin.mGame.mInput.ActionDepressed(THInputActions.Map))
          {
            // The rest of this case still runs in this frame: the skill cursor updates and OK is
            // still checked.
            SetState(THSkillWindowState.SELECT_CATEGORY);
          }

          int prevIndex = mSkillCategoryUIs[mCategoryIndex].mCursorGroup.GetCurrentIndex();
          mSkillCategoryUIs[mCategoryIndex].mCursorGroup.Update(elapsedFrames);

          int currentIndex = mSkillCategoryUIs[mCategoryIndex].mCursorGroup.GetCurrentIndex();
          // mSkills is the current category's visible list, so the cursor index maps directly onto
          // it.
          THSkillData skill = mSkills[currentIndex];

          if(DalviLin.mGame.mInput.ActionDepressed(THInputActions.OK))
          {
            //Only allowed to buy if not already acquired, and if player has enough points
            if(!DalviLin.mGame.GetCurrentSave().IsSkillAcquired(skill.mName))
            {
              if(CanBuy(currentIndex))
              {
                //Player can afford the skill. Ask the player to confirm the purchase.
                mConfirmBox = new THMessageBox(DalviLin.mGame.GetText().GetText("SKILLS_PURCHASE"),
                THMessageBoxFlags.YES | THMessageBoxFlags.CANCEL, THMessageBoxFlags.YES, DalviLin.mGame.mContent);
                mConfirmBox.SetPlayCloseSound(false);
                mConfirmBox.Initialize();
                mConfirmBox.SkipTeletype();
                mConfirmBox.Open(true);

                SetState(THSkillWindowState.BUY_SKILL);
              }
              else
              {
                //Play 'unavailable' sound.
                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
              }
            }
          }
          else if (currentIndex != prevIndex)
          {
            //Update text only if need be.
            mHighlightedSkill = skill;

            mNameText.SetText(DalviLin.mGame.GetText().GetText("SKILL_" + mHighlightedSkill.mType.ToUpperInvariant() + "_NAME"));
            mDescriptiveText.SetText(DalviLin.mGame.GetText().GetText("SKILL_" + mHighlightedSkill.mType.ToUpperInvariant() + "_DESCRIPTION"));
          }
        }
				break;

			case THSkillWindowState.BUY_SKILL:
				{
					//Process result of message box - if OK, then purchase skill, if cancelled, then carry on
					THMessageboxResult result = mConfirmBox.UpdateLoop(elapsedFrames);
					// The box is polled until it closes. Only an OK result buys; any closing
					// result returns to skill selection and drops the box.
					if(result != THMessageboxResult.STILL_OPEN)
					{
						if(result == THMessageboxResult.OK)
						{
              // The skill cursor is not updated while the box is open, so this is the index that
              // was confirmed.
              int currentIndex = mSkillCategoryUIs[mCategoryIndex].mCursorGroup.GetCurrentIndex();
              BuySkill(currentIndex);
						}
						mConfirmBox = null;
						SetState(THSkillWindowState.SELECT_SKILL);
					}
				}
				break;
			}
			return false;
		}

		public override void Update(float elapsedFrames)
		{
			base.Update(elapsedFrames);
		}

		public override void Draw(SpriteBatch spriteBatch)
		{
			if(!mVisible)
			{
				return;
			}
			base.Draw(spriteBatch);

			// Drawn after the window so it appears on top. It exists only while a purchase is
			// being confirmed.
			if(mConfirmBox != null)
			{
				mConfirmBox.Draw(spriteBatch);
			}
		}
	}
}
