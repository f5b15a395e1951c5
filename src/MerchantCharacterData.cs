/*
 * Holds one shop character's authored setup as an asset: its Spine skeleton, its greeting, thanks
 * and idle chatter lines, a single line for when it is bothered, and an SFX timeout value. Each
 * chatter line pairs a localized dialogue key with an animation choice and a sound choice. Callers
 * turn those enum choices into names through GetAnimationName for the skeleton and through the
 * static GetSFXCue for audio cues.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "Hades/MerchantCharacterData", order = 2106)]
public class MerchantCharacterData : GameData
{
    [SerializeField]
    private SkeletonDataAsset _characterAnimationAsset;
    
    /// <summary>
    /// Used in place of the enum name for LookAtThis, because a C# identifier cannot hold the
    /// spaces that the default name has.
    /// </summary>
    [SerializeField] 
    private string lookAtThisAnimationName = "Look at this";
    
    [SerializeField]
    public List<MerchantChatter> greetings;
    [SerializeField]
    public List<MerchantChatter> thanks;
    [SerializeField]
    public List<MerchantChatter> chatter;
    [SerializeField]
    public MerchantChatter bothered;
    [SerializeField]
    public bool canGiveBotherAchievement;
    [SerializeField] 
    private float sfxTimeoutTime = 3f;
    
    public SkeletonDataAsset characterAnimationAsset
    {
        get => _characterAnimationAsset;
    }

    public float SfxTimeout
    {
        get { return sfxTimeoutTime; }
    }

    [Serializable]
    public class MerchantChatter
    {
        [LocalizedTextKey(false, true)]
        public string dialogue;
        
        public MerchantAnimation animation = MerchantAnimation.Talking;
        
        public MerchantChatterSFX chatterSfx = MerchantChatterSFX.Merchant_Short;
        
    }
    
    public enum MerchantAnimation
    {
        NONE,
        Angry,
        Fidget,
        Idle,
        LookAtThis,
        Talking,
        Welcome
    }
    
    public enum MerchantChatterSFX
    {
        NONE,
        Merchant_Annoyed,
        Merchant_Short,
        Merchant_Long,
        Blacksmith_Annoyed,
        Blacksmith_Short,
        Blacksmith_Long,
        Blacksmith_Confirm,
        Merchant_Purchase,
        Merchant_Prepurchase
    }
    
    /// <summary>
    /// Every value other than LookAtThis maps to the text of its enum identifier. For example,
    /// Angry yields "Angry" and NONE yields "NONE", so those names are looked up exactly as they
    /// are spelled in the enum.
    /// </summary>
    public string GetAnimationName(MerchantAnimation animation)
    {
        if (animation == MerchantAnimation.LookAtThis)
        {
            return lookAtThisAnimationName;
        }
        return animation.ToString();
    }

    /// <summary>
    /// Maps each sound choice to its cue string. NONE, or any value without a case, falls through
    /// to null, so callers get no cue instead of a name.
    /// </summary>
    public static string GetSFXCue(MerchantChatterSFX sfxName)
    {
        switch (sfxName)
        {
            case MerchantChatterSFX.Merchant_Short:
                return "Merchant_ChatterShort";
            case MerchantChatterSFX.Merchant_Annoyed:
                return "Merchant_ChatterAnnoyed";
            case MerchantChatterSFX.Merchant_Long:
                return "Merchant_ChatterLong";
            case MerchantChatterSFX.Merchant_Purchase:
                return "Merchant_Purchase";
            case MerchantChatterSFX.Merchant_Prepurchase:
                return "Merchant_Prepurchase";
            case MerchantChatterSFX.Blacksmith_Short:
                return "Blacksmith_ChatterShort";
            case MerchantChatterSFX.Blacksmith_Annoyed:
                return "Blacksmith_ChatterAnnoyed";
            case MerchantChatterSFX.Blacksmith_Long:
                return "Blacksmith_ChatterLong";
            case MerchantChatterSFX.Blacksmith_Confirm:
                return "Blacksmith_ChatterConfirm";    
        }

        return null;
    }
}
