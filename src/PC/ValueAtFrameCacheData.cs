/*
 * Caches a value per frame: CheckAndUpdateExist runs the check at most once per frame and
 * otherwise returns the stored value. Frame starts at 0, so a call while frameCount is still 0
 * returns default without running the check.
 */
using IXRANEX;

namespace PC
{
	
	[JsonIgnoreSerialization]
	public class ValueAtFrameCacheData<T>
	{

		private T Value;
		private int Frame;

		private System.Func<T> CheckMethod;

		public ValueAtFrameCacheData(System.Func<T> checkMethod)
		{
			this.CheckMethod = checkMethod;
		}
		
		public T CheckAndUpdateExist()
		{
			int currentFrame = UnityEngine.Time.frameCount;
			if(Frame != currentFrame) {
				SetValueForFrame(CheckMethod.Invoke(), currentFrame);
			}
			return Value;
		}
		
		public void SetValueForCurrentFrame(T value)
		{
			this.Value = value;
			Frame = UnityEngine.Time.frameCount;
		}
		
		public void SetValueForFrame(T existPlatform, int frameValue)
		{
			this.Value = existPlatform;
			this.Frame = frameValue;
		}

		public bool IsValueFromCurrentFrame()
		{
			return Frame == UnityEngine.Time.frameCount;
		}
	}
}
