/*
 * Lists settings key names that hold values per filament, kept as plain string lists with no
 * behaviour of their own. Callers match them with Contains, an ordinal, case-sensitive linear
 * search, so each entry must equal its JSON property name exactly, including case, as in
 * required_nozzle_HRC. PaintWriter.ExpandProject reads Extra directly. When one of its keys is
 * also requested for expansion, the key's length is compared with the filament count and with the
 * filament_self_index length. The key is logged and left unchanged if neither matches, and is
 * otherwise split per filament.
 */
namespace Cytaren.Ops;

/// <summary>The per-filament settings keys Bambu Studio emits in a project.</summary>
public static class PerFilamentKeys
{
    /// <summary>
    /// The list includes filament_colour, filament_multi_colour and filament_self_index, which
    /// ExpandProject rewrites instead of copying when they are among the keys it expands;
    /// flush_volumes_matrix, different_settings_to_system and inherits_group are absent and handled
    /// by their own branches there. The keys in PaintWriter.ExtraExpand, such as
    /// filament_flush_temp_fast, are not in this list either, yet are still split per filament. The
    /// IReadOnlyList type offers callers no way to add or remove names.
    /// </summary>
    public static readonly IReadOnlyList<string> Default =
    [
        "activate_air_filtration", "additional_cooling_fan_speed", "additional_fan_full_speed_layer",
        "chamber_temperatures", "circle_compensation_speed", "close_additional_fan_first_x_layers",
        "close_fan_the_first_x_layers", "complete_print_exhaust_fan_speed", "cool_plate_temp",
        "cool_plate_temp_initial_layer", "cooling_perimeter_transition_distance", "cooling_slowdown_logic",
        "counter_coef_1", "counter_coef_2", "counter_coef_3", "counter_limit_max", "counter_limit_min",
        "default_filament_colour", "diameter_limit", "during_print_exhaust_fan_speed",
        "enable_overhang_bridge_fan", "enable_pressure_advance", "eng_plate_temp",
        "eng_plate_temp_initial_layer", "fan_cooling_layer_time", "fan_max_speed", "fan_min_speed",
        "filament_adaptive_volumetric_speed", "filament_adhesiveness_category", "filament_bridge_speed",
        "filament_change_length", "filament_change_length_nc", "filament_colour",
        "filament_colour_type", "filament_cooling_before_tower", "filament_cost", "filament_density",
        "filament_deretraction_speed", "filament_dev_ams_drying_ams_limitations",
        "filament_dev_ams_drying_heat_distortion_temperature", "filament_dev_ams_drying_temperature",
        "filament_dev_ams_drying_time", "filament_dev_chamber_drying_bed_temperature",
        "filament_dev_chamber_drying_time", "filament_dev_drying_cooling_temperature",
        "filament_dev_drying_softening_temperature", "filament_diameter",
        "filament_enable_overhang_speed", "filament_end_gcode", "filament_extruder_compatibility",
        "filament_extruder_variant", "filament_flow_ratio", "filament_flush_temp",
        "filament_flush_volumetric_speed", "filament_ids", "filament_is_mixed",
        "filament_is_support", "filament_long_retractions_when_cut", "filament_map",
        "filament_max_volumetric_speed", "filament_metal_stickiness", "filament_minimal_purge_on_wipe_tower",
        "filament_mixed_components", "filament_mixed_gradient", "filament_mixed_gradient_range",
        "filament_mixed_sublayer_ratios", "filament_multi_colour",
        "filament_overhang_1_4_speed", "filament_overhang_2_4_speed",
        "filament_overhang_3_4_speed", "filament_overhang_4_4_speed", "filament_overhang_totally_speed",
        "filament_pre_cooling_temperature", "filament_pre_cooling_temperature_nc", "filament_prime_volume",
        "filament_prime_volume_nc", "filament_printable", "filament_ramming_travel_time",
        "filament_ramming_travel_time_nc", "filament_ramming_volumetric_speed",
        "filament_ramming_volumetric_speed_nc", "filament_retract_before_wipe",
        "filament_retract_length_nc", "filament_retract_restart_extra", "filament_retract_when_changing_layer",
        "filament_retraction_distances_when_cut", "filament_retraction_length", "filament_retraction_minimum_travel",
        "filament_retraction_speed", "filament_scarf_gap", "filament_scarf_height",
        "filament_scarf_length", "filament_scarf_seam_type", "filament_self_index",
        "filament_settings_id", "filament_shrink", "filament_soluble", "filament_start_gcode",
        "filament_tower_interface_pre_extrusion_dist", "filament_tower_interface_pre_extrusion_length",
        "filament_tower_interface_print_temp", "filament_tower_interface_purge_volume",
        "filament_tower_ironing_area", "filament_type",
        "filament_velocity_adaptation_factor", "filament_vendor", "filament_wipe",
        "filament_wipe_distance", "filament_z_hop", "filament_z_hop_types",
        "first_x_layer_fan_speed", "first_x_layer_part_fan_speed", "flush_volumes_vector",
        "full_fan_speed_layer", "hole_coef_1", "hole_coef_2", "hole_coef_3", "hole_limit_max",
        "hole_limit_min", "hot_plate_temp", "hot_plate_temp_initial_layer", "impact_strength_z",
        "ironing_fan_speed", "long_retractions_when_ec", "no_slow_down_for_cooling_on_outwalls",
        "nozzle_temperature", "nozzle_temperature_initial_layer", "nozzle_temperature_range_high",
        "nozzle_temperature_range_low", "overhang_fan_speed", "overhang_fan_threshold",
        "overhang_threshold_participating_cooling", "override_process_overhang_speed",
        "pre_start_fan_time", "pressure_advance", "reduce_fan_stop_start_freq",
        "retraction_distances_when_ec", "slow_down_for_layer_cooling", "slow_down_layer_time",
        "slow_down_min_speed", "supertack_plate_temp", "supertack_plate_temp_initial_layer",
        "temperature_vitrification", "textured_plate_temp", "textured_plate_temp_initial_layer",
        "volumetric_speed_coefficients",
    ];

    /// Keys that may be written with a length of their own; where that length is not one per
    /// filament they are left as they are.
    public static readonly IReadOnlyList<string> Extra =
    [
        "required_nozzle_HRC",
    ];
}
