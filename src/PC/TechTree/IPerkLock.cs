using System;

namespace PC.TechTree
{
	/// <summary>
	/// Content (a building, road or building mode) that stays locked until a tech tree perk or
	/// another unlock frees it; EventPerkLockUnlocked tells when that happens.
	/// </summary>
	public interface IPerkLock
	{
		event Action<IPerkLock> EventPerkLockUnlocked;

		string GetId();

		bool IsPerkLocked();

		void UnlockPerkState();
	}
}
