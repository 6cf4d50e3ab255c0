/*
 * Base for one step of a cutscene: the cutscene state builds it, calls Update every frame and Draw
 * every render, and moves on once Update returns false, while the other virtual hooks do nothing
 * unless overridden.
 */
namespace WelveRex
{
	class THCutsceneEvent
	{
		protected bool mIsEditorEvent;
		protected THCutsceneEventData mEventData;
		protected THCutsceneData mCutsceneData;
		protected THCharacter mCharacter;

		public THCutsceneEvent( THCutsceneEventData eventData, THCutsceneData cutsceneData, THCharacter character, bool isEditorEvent = false )
		{
			mEventData = eventData;
			mCutsceneData = cutsceneData;
			mIsEditorEvent = isEditorEvent;
			mCharacter = character;
		}

		internal virtual void Shutdown()
		{
		}

		internal void SetIsEditorEvent( bool onoff )
		{
			mIsEditorEvent = onoff;
		}

		public THCutsceneEventData GetEventData()
		{
			return mEventData;
		}

		internal virtual void RequestEnd()
		{

		}

		internal virtual void OnEventEnd()
		{
		}

		/// <summary>
		/// Returning false means finished, so an event that does not override this ends on its
		/// first update.
		/// </summary>
		public virtual bool Update( float elapsedFrames )
		{
			return false;
		}

		internal virtual void Draw( Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch )
		{

		}
	}
}
