/*
 * Team flags stored in a byte, with helpers to test them, flip a single team and name a value. The
 * dictionary maps popup labels to flag values, including the combined Heroes | Monsters value.
 */
using System;
using System.Collections.Generic;
using LansaLix.Logging;

public static class Team
{
	[Flags]
	public enum Type : byte
	{
		None = 0,
		Heroes = 1,
		Monsters = 2
	}

	public static readonly Dictionary<string, Type> TargetTeamPopupTextToFlags = new Dictionary<string, Type>
	{
		{
			"None",
			Type.None
		},
		{
			"Hero Team",
			Type.Heroes
		},
		{
			"Monster Team",
			Type.Monsters
		},
		{
			"Both",
			Type.Heroes | Type.Monsters
		}
	};

	/// <summary>
	/// With no tests the loop is skipped and the result is true. Testing None always passes,
	/// because Enum.HasFlag with zero is true.
	/// </summary>
	public static bool HasFlags(this Type type, params Type[] tests)
	{
		foreach (Type item in tests)
		{
			if (!type.HasFlag(item))
			{
				return false;
			}
		}
		return true;
	}

	public static Type GetOppositeTeam(this Type teamType)
	{
		switch (teamType)
		{
		case Type.Monsters:
			return Type.Heroes;
		case Type.Heroes:
			return Type.Monsters;
		// None and Both have no single opposite, so they are logged and returned unchanged.
		default:
			Log.Warning(LogGroups.Gameplay, $"Can't get opposite team type because team type isn't singular: {(byte)teamType}");
			return teamType;
		}
	}

	public static string ToEditorDescription(this Type teamType)
	{
		return teamType switch
		{
			Type.None => "None", 
			Type.Heroes => "Heroes", 
			Type.Monsters => "Monsters", 
			Type.Heroes | Type.Monsters => "Both", 
			_ => "Unknown", 
		};
	}
}
