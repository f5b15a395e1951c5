/*
 * Holds the merchant screen's scene references (goods layout, service UIs, character, card tooltip
 * helper, back and zoom buttons) and exposes each one as a read-only property for other code.
 */
using LansaLix;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MerchantScreenContent : MonoBehaviour
{
    [SerializeField] LayoutGroup goodsContainer;
    [SerializeField] List<MerchantServiceUI> serviceUIs;
    [SerializeField] MerchantCharacterUI character;
    [SerializeField] TooltipHoverComponent cardTooltipHelper;
    [SerializeField] GameUISelectableButton backButton;
    [SerializeField] GameUISelectableButton zoomButton;

    public LayoutGroup GoodsContainer => goodsContainer;
    public List<MerchantServiceUI> ServiceUIs => serviceUIs;
    public MerchantCharacterUI Character => character;
    public TooltipHoverComponent CardTooltipHelper => cardTooltipHelper;
    public GameUISelectableButton BackButton => backButton;
    public GameUISelectableButton ZoomButton => zoomButton;
}
