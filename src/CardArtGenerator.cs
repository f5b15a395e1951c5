/*
 * Builds placeholder card art from a card's name: a background colour hashed from the name and a
 * title of its initials and capital letters.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CardArtGenerator : MonoBehaviour
{
    [SerializeField]
    private Image background;
    [SerializeField]
    private TMP_Text title;

    public void GenerateArt(CardData forCardData)
    {
        string cardName = forCardData.GetName();
        background.color = GetColorFromString(cardName);
        
        // Matches each word's first character and every capital letter; both "fire bolt" and
        // "FireBolt" give "FB".
        const string capsFilter = @"((?<=^|\s)(\w{1})|([A-Z]))";
        string acronym = string.Join(string.Empty, Regex.Matches(cardName, capsFilter).OfType<Match>().Select(x => x.Value.ToUpperInvariant()));
        title.SetTextSafe(acronym);
    }
    
    public static Color GetColorFromString(string name)
    {
        // The same name always gives the same colour, since the first three hash bytes become red,
        // green and blue.
        byte[] md5 = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name));
        return new Color(md5[0] / 255f, md5[1] / 255f, md5[2] / 255f);
    }
}
