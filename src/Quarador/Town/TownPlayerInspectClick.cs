/*
 * Turns clicks on another player into Owner requests: right-click inspects, Shift with right-click
 * opens the player context at the pointer, and left-click selects.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town;

/// <summary>Right-click inspects another player, Shift+right-click opens the player context, left-click selects the player.</summary>
public sealed class TownPlayerInspectClick : MonoBehaviour, IPointerClickHandler
{
    public TownPrototype Owner;
    public string PlayerId;

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Right)
        {
            var keyboard = Keyboard.current;
            // With no keyboard, the null results are not true, so right-click falls back to
            // inspect.
            if (keyboard?.leftShiftKey.isPressed == true || keyboard?.rightShiftKey.isPressed == true)
                Owner?.OpenPlayerContext(PlayerId, e.position);
            else
                Owner?.InspectPlayer(PlayerId);
        }
        else if (e.button == PointerEventData.InputButton.Left
            && Owner && !Owner.TileCoordinateClickActive && !Owner.RuneAimConsumesClick)
            Owner.ClickPlayer(PlayerId);
    }
}
