/*
 * An NPC whose sprite and prompt follow a saved light switch, and which starts a dialogue cutscene
 * when the hero presses Item1. UpdatePowerState reads the map's "LightSwitch" property and that
 * switch's save data, then SetOnOff picks the on or off animation and whether a prompt is offered.
 * OnButtonPrompt plays the map's dialogue when powered, or a fixed dialogue when unpowered, and
 * clears the prompt type so it stays hidden until SetOnOff runs again.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;
namespace WelveRex
{
	[THFactory(typeof(THAnsible))]
	internal class THAnsible : THNPC
	{
		/// <summary>
		/// Cutscene name and save key point, from the map's "DialogueKey" property; when null or
		/// empty, a powered ansible leaves the prompt type as it was and starts nothing.
		/// </summary>
		private string mDialogueKey;
		private bool mOnOff = true;
		private Vector2 mDestination = Vector2.Zero;
		public static void AddToFactory()
		{
			THNPCFactory.AddDelegate("Ansible", new THNPCCreationDelegate(THAnsible.Create));
		}
		public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
		{
			return new THAnsible(content, npcData, mapObject, position);
		}
		public THAnsible(ContentManager content, THNPCData npcData, THMapObject mapObject, Vector2 position) : base(content, npcData, position, mapObject)
		{
			this.mDialogueKey = mapObject.GetProperty("DialogueKey");
			this.mDestination = mapObject.GetPropertyAsVector2("Destination");
			// Runs in the constructor so the animation and prompt match the saved switch from the
			// start; it reads mMapObject, so it depends on the base constructor having stored the
			// map object.
			this.UpdatePowerState();
		}
		internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
		{
			return base.GetButtonPromptDetectionType();
		}
		internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
		{
			text = null;
			// Item1 is the only action OnButtonPrompt handles; no prompt text is given.
			action = THInputActions.Item1;
			positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
			offset = Vector2.Zero;
		}
		internal override Vector2 GetMouthPosition()
		{
			Vector2 position = this.mPosition;
			// Mouth point is 34 units above the position, e.g. position (100, 200) gives (100,
			// 166).
			position.Y -= 34f;
			return position;
		}
		internal override bool OnButtonPrompt(THInputActions action)
		{
			if (action == THInputActions.Item1)
			{
				if (this.mOnOff)
				{
					if (!string.IsNullOrEmpty(this.mDialogueKey))
					{
						// The prompt is cleared and the key point saved before the cutscene is
						// created and pushed as a UI state.
						this.mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
						DalviLin.mGame.GetCurrentSave().AddKeyPoint(this.mDialogueKey);
						THCutsceneState tHCutsceneState = DalviLin.mGame.GetCutsceneFactory().CreateCutscene(this.mDialogueKey, DalviLin.GetGameplay().GetContent(), null);
						DalviLin.mGame.AddUIState(tHCutsceneState);
					}
					// Returns true even with no dialogue key, so the press still counts as
					// handled.
					return true;
				}
				else
				{
					this.mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
					// An unpowered ansible plays this fixed dialogue whatever mDialogueKey holds.
					THCutsceneState tHCutsceneState2 = DalviLin.mGame.GetCutsceneFactory().CreateCutscene("DLG_AntarcticAnsibleOld", DalviLin.GetGameplay().GetContent(), null);
					DalviLin.mGame.AddUIState(tHCutsceneState2);
					return true;
				}
			}
			return false;
		}
		internal void SetOnOff(bool onoff)
		{
			this.mOnOff = onoff;
			if (onoff)
			{
				this.mSprite.PlayAnimation("AnsibleOn", true);
				if (!string.IsNullOrEmpty(this.mDialogueKey))
				{
					// Once this dialogue is completed in the save the prompt is hidden; until then
					// it shows when the hero is in front.
					if (DalviLin.mGame.GetCurrentSave().IsCompleted(this.mDialogueKey))
					{
						this.mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
					}
					else
					{
						this.mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
					}
				}
			}
			else
			{
				// The off state checks completion of the fixed dialogue instead of mDialogueKey.
				if (DalviLin.mGame.GetCurrentSave().IsCompleted("DLG_AntarcticAnsibleOld"))
				{
					this.mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;
				}
				else
				{
					this.mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO;
				}
				this.mSprite.PlayAnimation("AnsibleOff", true);
			}
		}
		internal void UpdatePowerState()
		{
			string property = this.mMapObject.GetProperty("LightSwitch");
			// No "LightSwitch" property means always powered; a named switch with no save data yet
			// counts as off.
			if (property != null)
			{
				THSwitchSaveData switchData = DalviLin.mGame.GetCurrentSave().GetSwitchData(property);
				if (switchData != null)
				{
					this.SetOnOff(switchData.mOnOff);
				}
				else
				{
					this.SetOnOff(false);
				}
			}
			else
			{
				this.SetOnOff(true);
			}
		}
	}
}
