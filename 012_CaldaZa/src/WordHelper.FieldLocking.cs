/*
 * Locks or unlocks the fields in each story range of a late-bound Word document, swallowing any
 * error.
 */
using System;
namespace CaldaZa
{
	internal partial class WordHelper : CPrintingBase
	{
		private void LockAllFieldsInDocument(dynamic wordDoc, bool pbLock = true)
		{
			if (wordDoc == null || wordDoc.StoryRanges == null)
			{
				return;
			}
			try
			{
				foreach (dynamic storyRange in wordDoc.StoryRanges)
				{
					// Passing false for pbLock unlocks the fields instead.
					storyRange.Fields.Locked = pbLock;
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
