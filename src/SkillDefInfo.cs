/*
 * Collects the settings for one skill definition as plain fields. The parameterless constructor
 * keeps the field defaults below, so one stock is required and consumed per use. The full
 * constructor fills in the name, tokens, icon and state, and sets the stock costs and recharge to
 * zero.
 */
using RoR2;
using RoR2.Skills;
using EntityStates;
using EntityStates.Huntress;
using UnityEngine;
using UnityEngine.AddressableAssets;
using BepInEx.Configuration;
using UnityEngine.Networking;
using R2API;
using System;
using RoR2.ContentManagement;

namespace JJBAMod.Modules
{
    internal class SkillDefInfo
    {
        public string[] keywordTokens = Array.Empty<string>();
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool fullRestockOnAssign = true;

        public bool isCombatSkill = true;

        public bool cancelSprintingOnActivation = true;

        public SkillDefInfo() {}
        /// <summary>
        /// With agile false, sprint cancelling stays on and keywordTokens stays empty; with agile
        /// true, sprint cancelling is turned off and the single KEYWORD_AGILE token is added.
        /// </summary>
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon, SerializableEntityStateType activationState, string activationStateMachineName = "Weapon", bool agile = false)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            this.cancelSprintingOnActivation = !agile;
            if (agile) this.keywordTokens = new string[] {"KEYWORD_AGILE"};
            // Any lets other states interrupt this one freely; the parameterless constructor
            // leaves interruptPriority at the enum's default instead.
            this.interruptPriority = InterruptPriority.Any;

            this.isCombatSkill = true;
            this.baseRechargeInterval = 0;
            // These zeros replace the field initializers of 1, so a skill built with this
            // constructor needs and spends no stock.
            this.requiredStock = 0;
            this.stockToConsume = 0;
        }

        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite skillIcon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public bool resetCooldownTimerOnUse;
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool canceledFromSprinting;
        public bool forceSprintDuringState;
    }
}
