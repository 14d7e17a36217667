/*
 * Works out where a stamp alignment lands when the page is rotated by 90, 180 or 270 degrees. It
 * turns the requested horizontal and vertical alignment into the pair to use on the rotated page.
 * The constructor does all the work and leaves the result in two public fields. Any other angle,
 * including 0 and negative values, keeps the input pair, and Center-Center is never changed.
 */
using System;
using Utils;

namespace CaldaZa
{
	/// <summary>
	/// Result holder: read vert and hor after construction.
	/// </summary>
	public class StampAlignCalculator
	{
		public ITaskProc.EVAlign vert;
		public ITaskProc.EHAlign hor;

		public StampAlignCalculator(ITaskProc.EHAlign ha, ITaskProc.EVAlign va, Int32 pageRotAngle)
		{
			// Starts from the inputs, so every case that assigns only one axis keeps the other.
			hor = ha;
			vert = va;
			switch (pageRotAngle)
			{
				// At 90 the corners cycle Top-Left to Bottom-Left, Bottom-Left to Bottom-Right,
				// Bottom-Right to Top-Right and Top-Right to Top-Left. Edge centres follow the
				// same turn, so Top-Center becomes Center-Left.
				case 90:
					switch (va)
					{
						case ITaskProc.EVAlign.Top:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Bottom;
									break;
								case ITaskProc.EHAlign.Right:
									hor = ITaskProc.EHAlign.Left;
									break;
								case ITaskProc.EHAlign.Center:
									hor = ITaskProc.EHAlign.Left; vert = ITaskProc.EVAlign.Center;
									break;
							}
							break;
						case ITaskProc.EVAlign.Bottom:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									hor = ITaskProc.EHAlign.Right;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Top;
									break;
								case ITaskProc.EHAlign.Center:
									hor = ITaskProc.EHAlign.Right; vert = ITaskProc.EVAlign.Center;
									break;
							}
							break;
						case ITaskProc.EVAlign.Center:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Bottom; hor = ITaskProc.EHAlign.Center;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Top; hor = ITaskProc.EHAlign.Center;
									break;
								case ITaskProc.EHAlign.Center:
									break;
							}
							break;
					}
					break;
				// At 180 both axes flip to the opposite side, so Bottom-Left becomes Top-Right and
				// Center-Left becomes Center-Right.
				case 180:
					switch (va)
					{
						case ITaskProc.EVAlign.Bottom:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Top; hor = ITaskProc.EHAlign.Right;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Top; hor = ITaskProc.EHAlign.Left;
									break;
								case ITaskProc.EHAlign.Center:
									vert = ITaskProc.EVAlign.Top; hor = ITaskProc.EHAlign.Center;
									break;
							}
							break;
						case ITaskProc.EVAlign.Top:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Bottom; hor = ITaskProc.EHAlign.Right;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Bottom; hor = ITaskProc.EHAlign.Left;
									break;
								case ITaskProc.EHAlign.Center:
									vert = ITaskProc.EVAlign.Bottom; hor = ITaskProc.EHAlign.Center;
									break;
							}
							break;
						case ITaskProc.EVAlign.Center:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Center; hor = ITaskProc.EHAlign.Right;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Center; hor = ITaskProc.EHAlign.Left;
									break;
								case ITaskProc.EHAlign.Center:
									break;
							}
							break;
					}
					break;
				// At 270 the cycle runs the other way: Top-Left to Top-Right, Top-Right to
				// Bottom-Right, Bottom-Right to Bottom-Left and Bottom-Left to Top-Left.
				// Center-Left becomes Top-Center.
				case 270:
					switch (va)
					{
						case ITaskProc.EVAlign.Top:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									hor = ITaskProc.EHAlign.Right;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Bottom;
									break;
								case ITaskProc.EHAlign.Center:
									vert = ITaskProc.EVAlign.Center; hor = ITaskProc.EHAlign.Right;
									break;
							}
							break;
						case ITaskProc.EVAlign.Bottom:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Top;
									break;
								case ITaskProc.EHAlign.Right:
									hor = ITaskProc.EHAlign.Left;
									break;
								case ITaskProc.EHAlign.Center:
									hor = ITaskProc.EHAlign.Left; vert = ITaskProc.EVAlign.Center;
									break;
							}
							break;
						case ITaskProc.EVAlign.Center:
							switch (ha)
							{
								case ITaskProc.EHAlign.Left:
									vert = ITaskProc.EVAlign.Top; hor = ITaskProc.EHAlign.Center;
									break;
								case ITaskProc.EHAlign.Right:
									vert = ITaskProc.EVAlign.Bottom; hor = ITaskProc.EHAlign.Center;
									break;
								case ITaskProc.EHAlign.Center:
									break;
							}
							break;
					}
					break;
			}
		}
	}
}
