// Stand-in for the CommonResources string resources of the ATR kiosk.
namespace CommonResources
{
    public static class ATRMessage
    {
        public const string Scale_bin_ID_0_Make_sure_all_items_are_removed_but_leave_the_container_on_the_scale_Press_OK_to_proceed =
            "Scale bin ID {0}: make sure all items are removed, but leave the container on the scale. Press OK to proceed.";
        public const string Set_Scale_to_Zero = "Set Scale to Zero";
        public const string Unable_to_set_unit_weight_on_cribbin_0 = "Unable to set unit weight on cribbin {0}";
        public const string Unable_to_set_unit_weight_on_cribbin_0_Unit_weight_of_1_is_too_small_Please_try_again =
            "Unable to set unit weight on cribbin {0}. Unit weight of {1} is too small. Please try again.";
        public const string Bin_0_zeroed_successfully = "Bin {0} zeroed successfully.";
        public const string Bin_0_adjusted_successfully_New_unit_weight_1 = "Bin {0} adjusted successfully. New unit weight: {1}";
        public const string Unable_to_zero_bin_0_Please_try_again = "Unable to zero bin {0}. Please try again.";
        public const string Unable_to_adjust_bin_0_Please_try_again = "Unable to adjust bin {0}. Please try again.";
        public const string Adjustment_successful = "Adjustment successful";
        public const string Adjustment_failed = "Adjustment failed";
        public const string AskToRecalcUnitWeight = "{0} items were received into bin {1}. Recalculate its unit weight?";
    }
}
