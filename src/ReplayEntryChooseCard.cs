/*
 * Base for entries that pick a card on the Deck screen. A card is identified by a byte index and a
 * one-byte hash of its data id, and it round-trips through "Type-cardN-hashM" text or two raw
 * bytes. Playback clicks the matching card, checks that it became selected, then clicks Confirm.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;

public abstract class ReplayEntryChooseCard : ReplayEntry
{
    /// <summary>
    /// "ChooseCardDuplicate-card3-hash201" yields index 3 and hash 201.
    /// </summary>
    private const string REGEX_STRING = @"\w+-card(\d+)-hash(\d+)";

    private byte cardIndex;
    private byte cardDataIdHash;

	public ReplayEntryChooseCard( ReplayEntryType entryType, int setCardIndex, string cardDataId )
        : base( entryType )
    {
	    // The index must fit in a byte (0 to 255) before the cast.
	    Log.Assert( setCardIndex >= 0 && setCardIndex <= byte.MaxValue );
        cardIndex = (byte)setCardIndex;
        cardDataIdHash = ReplayManager.HashString( cardDataId );
    }

    public override ScreenName GetRequiredScreen()
    {
	    return ScreenName.Deck;
    }

    public override bool Equals(object obj)
    {
        return obj is ReplayEntryChooseCard chooseCard &&
               base.Equals(obj) &&
               cardIndex == chooseCard.cardIndex &&
               cardDataIdHash == chooseCard.cardDataIdHash;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(base.GetHashCode(), cardIndex, cardDataIdHash);
    }

    public override string ToString()
    {
		return string.Format("{0}-card{1}-hash{2}", entryType, cardIndex, cardDataIdHash);
    }

	public override bool TryInitFromString(string text)
    {
		Match match = Regex.Match( text, REGEX_STRING );
        if ( !match.Success )
        {
	        return false;
        }

        // Values above 255 fail byte.TryParse, so the text is rejected.
        if ( !byte.TryParse( match.Groups[1].Value, out cardIndex ) )
        {
	        return false;
        }
        if ( !byte.TryParse( match.Groups[2].Value, out cardDataIdHash ) )
        {
	        return false;
        }
        
		return true;
    }

	/// <summary>
	/// Exactly two bytes, read back in the same order.
	/// </summary>
	public override void Serialize(BinaryWriter writer)
	{
		writer.Write( cardIndex );
		writer.Write( cardDataIdHash );
	}

	public override void Deserialize(BinaryReader reader)
	{
		cardIndex = reader.ReadByte();
		cardDataIdHash = reader.ReadByte();
	}

	protected override IEnumerator UpdatePlaybackInternal(ReplayManager replayManager)
	{
		if ( !replayManager.TryGetOpenScreen( ScreenName.Deck, out DeckScreen screen ) )
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds( 0.5f );
		{
			if ( !ReplayManager.TryClickButton( screen.FindCardUISelectable( cardIndex, cardDataIdHash ) ) )
			{
				yield break;
			}
			// We also do time delay right after button was clicked.
			yield return new ManualCoroutine.WaitForSeconds( ReplayManager.WaitForResponseSecs );
		}

		// Confirm is clicked only once the card has actually been selected; otherwise the base
		// loop retries.
		if ( !screen.IsReplayCardSelected( cardIndex ) )
		{
			yield break;
		}

		if ( !ReplayManager.TryClickButton( screen.GetConfirmButton() ) )
		{
			yield break;
		}

		yield return new ManualCoroutine.WaitForSeconds( ReplayManager.WaitForResponseSecs );
	}
}
