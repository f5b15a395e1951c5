/*
 * Pairs a selectable button's object with one emote and one input control, exposing both
 * read-only; CloseEmoteOptions has an empty body.
 */
using LansaLix;
using UnityEngine;

[RequireComponent(typeof(GameUISelectableButton))]
public sealed class EmoteButton : MonoBehaviour, IGameUISubComponent
{
    [SerializeField] private Emote associatedEmote;
    [SerializeField] private InputManager.Controls input;

    public Emote AssociatedEmote => associatedEmote;
    public InputManager.Controls Input => input;
    
    public void CloseEmoteOptions()
    {
    }
}
