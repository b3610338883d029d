/*
 * Describes one item modifier: its roll range, which items may carry it, how a rolled value
 * changes damage or another number, and how it appears in a tooltip. The constructor fixes the
 * range from ModifierCatalog.RollRanges or from the base value. Roll draws values from that range.
 * IsOverLimit checks a value against the strongest end, and FormatTooltipLine uses that check to
 * pick the value's color. IsAllowedOn first requires a catalog item category that overlaps
 * AllowedItemCategories, then applies gates specific to the effect type.
 */
namespace Runecarved
{
    internal sealed class ModifierDefinition
    {
        public string Id { get; }
        public string CommandName { get; }
        public string DisplayName { get; }
        public float BaseValue { get; }
        public float WeakestValue { get; }
        public float StrongestValue { get; }
        /// <summary>
        /// A step of zero or less makes Roll return StrongestValue every time instead of picking
        /// from a grid.
        /// </summary>
        public float Step { get; }
        public ModifierDamageChannel DamageChannel { get; }
        public ModifierValueType ValueType { get; }
        public ModifierEffectType EffectType { get; }
        /// <summary>
        /// Treated as bit flags: IsAllowedOn tests for overlap with the item's category through a
        /// bitwise AND.
        /// </summary>
        public ModifierItemCategory AllowedItemCategories { get; }
        public Skills.SkillType Skill { get; }

        public ModifierDefinition(
            string id,
            string commandName,
            string displayName,
            float baseValue,
            ModifierDamageChannel damageChannel,
            ModifierValueType valueType,
            ModifierEffectType effectType = ModifierEffectType.None,
            ModifierItemCategory allowedItemCategories = ModifierItemCategory.Weapon,
            Skills.SkillType skill = Skills.SkillType.None)
        {
            Id = id;
            CommandName = commandName;
            DisplayName = displayName;
            // When no roll range exists, the base value also anchors the fallback range.
            BaseValue = baseValue;

            float[] range;
            // RollRanges entries are read as [weakest, strongest, step]. Without one, the range is
            // 0.5x to 1.5x of baseValue with step 0, so baseValue 10 gives 5..15 and Roll always
            // returns 15.
            if (ModifierCatalog.RollRanges.TryGetValue(id, out range))
            {
                WeakestValue = range[0];
                StrongestValue = range[1];
                Step = range[2];
            }
            else
            {
                WeakestValue = baseValue * 0.5f;
                StrongestValue = baseValue * 1.5f;
                Step = 0f;
            }

            DamageChannel = damageChannel;
            ValueType = valueType;
            EffectType = effectType;
            AllowedItemCategories = allowedItemCategories;
            Skill = skill;
        }

        /// <summary>
        /// Converts a value entered in display units into stored units: for Percentage and
        /// PercentagePoints, 25 becomes 0.25; other value types pass through unchanged.
        /// </summary>
        public float FromDisplayValue(float displayValue)
        {
            return ValueType == ModifierValueType.Percentage ||
                ValueType == ModifierValueType.PercentagePoints
                ? displayValue / 100f
                : displayValue;
        }

        public float Roll()
        {
            if (Step <= 0f)
                return StrongestValue;

            // The number of grid steps between the two ends, e.g. weakest 0.05, strongest 0.15,
            // step 0.01 gives 10.
            int steps = (int)System.Math.Round(
                System.Math.Abs(StrongestValue - WeakestValue) / Step);
            // The integer overload of Random.Range excludes its upper bound, so the + 1 lets
            // rolledStep reach steps and the strongest end can be rolled.
            int rolledStep = UnityEngine.Random.Range(0, steps + 1);
            // Weakest may be larger than strongest, and then the walk goes downward: weakest 0.2,
            // strongest 0.1, step 0.05 yields 0.2, 0.15 or 0.1.
            float direction = StrongestValue >= WeakestValue ? 1f : -1f;
            // Rounding to four decimals strips float drift from the repeated step multiplication.
            return (float)System.Math.Round(WeakestValue + (direction * rolledStep * Step), 4);
        }

        public bool IsAllowedOn(ItemDrop.ItemData item)
        {
            ModifierItemCategory category;
            // An item with no catalog category rejects every modifier, before any effect-specific
            // gate runs.
            if (!ModifierCatalog.TryGetItemCategory(item, out category) ||
                (AllowedItemCategories & category) == ModifierItemCategory.None)
                return false;

            // A movement penalty modifier is only allowed on items whose movement modifier is
            // already negative.
            if (EffectType == ModifierEffectType.MovementPenalty &&
                item.m_shared.m_movementModifier >= 0f)
                return false;

            if (EffectType == ModifierEffectType.AoeRadius &&
                !MagicWeaponInfo.HasAoe(item))
                return false;

            // Extra projectile and root summoning require Elemental Magic; extra projectile is
            // also checked further down for a projectile-firing weapon.
            if ((EffectType == ModifierEffectType.MagicExtraProjectile ||
                 EffectType == ModifierEffectType.SummonRoots) &&
                item.m_shared.m_skillType != Skills.SkillType.ElementalMagic)
                return false;

            if ((EffectType == ModifierEffectType.BloodHealthCost ||
                 EffectType == ModifierEffectType.BloodHealthToStamina ||
                 EffectType == ModifierEffectType.LowHealthEffect) &&
                item.m_shared.m_skillType != Skills.SkillType.BloodMagic)
                return false;

            if (EffectType == ModifierEffectType.ShieldAllyHeal &&
                !StaffShieldSource.IsStaffOfProtection(item))
                return false;

            if ((EffectType == ModifierEffectType.SummonMaxCount ||
                 EffectType == ModifierEffectType.ExtraSummonChance ||
                 EffectType == ModifierEffectType.ExtraSummonStars) &&
                !SummonWeaponInfo.HasSummonAbility(item))
                return false;

            if (EffectType == ModifierEffectType.MagicExtraProjectile &&
                !MagicWeaponInfo.FiresProjectile(item))
                return false;

            // Parry-only effects are rejected on tower shields; they remain allowed on other
            // shields and on the other allowed categories.
            return !(IsParryOnlyEffect(EffectType) && category == ModifierItemCategory.Shield &&
                ModifierCatalog.IsTowerShield(item));
        }

        public static bool IsParryOnlyEffect(ModifierEffectType effectType)
        {
            return effectType == ModifierEffectType.ParryBonus ||
                effectType == ModifierEffectType.ParryAdrenaline ||
                effectType == ModifierEffectType.ParryDamage ||
                effectType == ModifierEffectType.ParryHealth ||
                effectType == ModifierEffectType.ParryStamina;
        }

        public void ApplyDamage(ref HitData.DamageTypes damage, float value)
        {
            // The switch has no default case, so a channel value not listed here leaves the damage
            // untouched.
            switch (DamageChannel)
            {
                // All scales or adds to each of the ten damage fields separately; with a
                // Percentage value of 0.1, both 20 slash and 10 fire grow by 10%.
                case ModifierDamageChannel.All:
                    ApplyValue(ref damage.m_blunt, value);
                    ApplyValue(ref damage.m_slash, value);
                    ApplyValue(ref damage.m_pierce, value);
                    ApplyValue(ref damage.m_chop, value);
                    ApplyValue(ref damage.m_pickaxe, value);
                    ApplyValue(ref damage.m_fire, value);
                    ApplyValue(ref damage.m_frost, value);
                    ApplyValue(ref damage.m_lightning, value);
                    ApplyValue(ref damage.m_poison, value);
                    ApplyValue(ref damage.m_spirit, value);
                    break;
                case ModifierDamageChannel.Slash:
                    ApplyValue(ref damage.m_slash, value);
                    break;
                case ModifierDamageChannel.Pierce:
                    ApplyValue(ref damage.m_pierce, value);
                    break;
                case ModifierDamageChannel.Blunt:
                    ApplyValue(ref damage.m_blunt, value);
                    break;
                case ModifierDamageChannel.Chop:
                    ApplyValue(ref damage.m_chop, value);
                    break;
                case ModifierDamageChannel.Pickaxe:
                    ApplyValue(ref damage.m_pickaxe, value);
                    break;
                case ModifierDamageChannel.Fire:
                    ApplyValue(ref damage.m_fire, value);
                    break;
                case ModifierDamageChannel.Frost:
                    ApplyValue(ref damage.m_frost, value);
                    break;
                case ModifierDamageChannel.Lightning:
                    ApplyValue(ref damage.m_lightning, value);
                    break;
                case ModifierDamageChannel.Poison:
                    ApplyValue(ref damage.m_poison, value);
                    break;
                case ModifierDamageChannel.Spirit:
                    ApplyValue(ref damage.m_spirit, value);
                    break;
            }
        }

        private void ApplyValue(ref float damage, float value)
        {
            damage = ApplyScalar(damage, value);
        }

        /// <summary>
        /// Only Percentage multiplies: 10 with 0.2 gives 12. Every other value type adds, including
        /// PercentagePoints, so 0.1 with 0.05 gives 0.15.
        /// </summary>
        public float ApplyScalar(float currentValue, float modifierValue)
        {
            return ValueType == ModifierValueType.Percentage
                ? currentValue * (1f + modifierValue)
                : currentValue + modifierValue;
        }

        /// <summary>
        /// The 0.0001 margin keeps a value sitting at the strongest end, give or take float error,
        /// from being flagged. For a descending range, going past means falling below the strongest
        /// value.
        /// </summary>
        public bool IsOverLimit(float value)
        {
            return StrongestValue >= WeakestValue
                ? value > StrongestValue + 0.0001f
                : value < StrongestValue - 0.0001f;
        }

        public string FormatTooltipLine(float value, bool wholeLinePurple = false)
        {
            string formatted;
            if (ValueType == ModifierValueType.Percentage ||
                ValueType == ModifierValueType.PercentagePoints)
            {
                // The three-part format gives an explicit sign, up to two decimals and a bare 0
                // for zero, so 0.153 shows as +15.3%. The invariant culture keeps the decimal
                // point a dot.
                formatted = (value * 100f).ToString("+0.##;-0.##;0",
                    System.Globalization.CultureInfo.InvariantCulture) + "%";
            }
            else if (ValueType == ModifierValueType.Multiplier)
            {
                // Multipliers are shown unscaled: 1.5 shows as +1.5x.
                formatted = value.ToString("+0.##;-0.##;0",
                    System.Globalization.CultureInfo.InvariantCulture) + "x";
                if (EffectType == ModifierEffectType.ParryDamage)
                    formatted += " block armor";
            }
            else
            {
                formatted = value.ToString("+0.##;-0.##;0",
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            // With wholeLinePurple set, both the name and the value are purple, whatever
            // IsOverLimit says.
            if (wholeLinePurple)
                return "<color=#9B30FF>" + DisplayName + ": " + formatted + "</color>";

            // The value is purple when it lies beyond the roll range and green otherwise; the name
            // is always light blue in this branch.
            string color = IsOverLimit(value) ? "#9B30FF" : "green";
            return "<color=#ADD8E6>" + DisplayName + ":</color> <color=" + color + ">" +
                formatted + "</color>";
        }
    }
}
