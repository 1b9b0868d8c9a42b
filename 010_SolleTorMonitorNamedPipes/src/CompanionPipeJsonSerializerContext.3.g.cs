#pragma warning disable CS8669
namespace SolleTor.Monitor.NamedPipes
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::SolleTor.Monitor.Contracts.CompanionPipeResponse))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.23019")]
    internal partial class CompanionPipeJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new() { PropertyNameCaseInsensitive = true };
        public static global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext Default { get; } = new global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext(new global::System.Text.Json.JsonSerializerOptions(global::SolleTor.Monitor.NamedPipes.CompanionPipeJsonSerializerContext.s_defaultOptions));
        private static readonly global::System.Text.Json.JsonEncodedText PropName_app_name = global::System.Text.Json.JsonEncodedText.Encode("app_name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_executable_path = global::System.Text.Json.JsonEncodedText.Encode("executable_path");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_approved_until_utc = global::System.Text.Json.JsonEncodedText.Encode("approved_until_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_approved_at_utc = global::System.Text.Json.JsonEncodedText.Encode("approved_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_tracking_key = global::System.Text.Json.JsonEncodedText.Encode("tracking_key");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_display_name = global::System.Text.Json.JsonEncodedText.Encode("display_name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_action = global::System.Text.Json.JsonEncodedText.Encode("action");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_targeted_process_count = global::System.Text.Json.JsonEncodedText.Encode("targeted_process_count");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_affected_process_count = global::System.Text.Json.JsonEncodedText.Encode("affected_process_count");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_succeeded = global::System.Text.Json.JsonEncodedText.Encode("succeeded");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_message = global::System.Text.Json.JsonEncodedText.Encode("message");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_outcome = global::System.Text.Json.JsonEncodedText.Encode("outcome");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_request_id = global::System.Text.Json.JsonEncodedText.Encode("request_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_command_id = global::System.Text.Json.JsonEncodedText.Encode("command_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_remaining_seconds = global::System.Text.Json.JsonEncodedText.Encode("remaining_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_lock_at_utc = global::System.Text.Json.JsonEncodedText.Encode("lock_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_should_lock_now = global::System.Text.Json.JsonEncodedText.Encode("should_lock_now");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_unlock_count = global::System.Text.Json.JsonEncodedText.Encode("unlock_count");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_message_id = global::System.Text.Json.JsonEncodedText.Encode("message_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_user_sid = global::System.Text.Json.JsonEncodedText.Encode("user_sid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_category = global::System.Text.Json.JsonEncodedText.Encode("category");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_title = global::System.Text.Json.JsonEncodedText.Encode("title");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_body = global::System.Text.Json.JsonEncodedText.Encode("body");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_suggested_actions = global::System.Text.Json.JsonEncodedText.Encode("suggested_actions");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_urgent = global::System.Text.Json.JsonEncodedText.Encode("urgent");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_created_at_utc = global::System.Text.Json.JsonEncodedText.Encode("created_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_selected_response = global::System.Text.Json.JsonEncodedText.Encode("selected_response");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_last_blocked_at_utc = global::System.Text.Json.JsonEncodedText.Encode("last_blocked_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_requested_at_utc = global::System.Text.Json.JsonEncodedText.Encode("requested_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_state = global::System.Text.Json.JsonEncodedText.Encode("state");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_command = global::System.Text.Json.JsonEncodedText.Encode("command");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_window_seconds = global::System.Text.Json.JsonEncodedText.Encode("window_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_foreground_process_id = global::System.Text.Json.JsonEncodedText.Encode("foreground_process_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_idle_seconds = global::System.Text.Json.JsonEncodedText.Encode("idle_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_approved_until_seconds = global::System.Text.Json.JsonEncodedText.Encode("approved_until_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_requested_minutes = global::System.Text.Json.JsonEncodedText.Encode("requested_minutes");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_window_states = global::System.Text.Json.JsonEncodedText.Encode("window_states");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_web_visits = global::System.Text.Json.JsonEncodedText.Encode("web_visits");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_web_guard_liveness = global::System.Text.Json.JsonEncodedText.Encode("web_guard_liveness");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_web_verdict_result = global::System.Text.Json.JsonEncodedText.Encode("web_verdict_result");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_guidance_response = global::System.Text.Json.JsonEncodedText.Encode("guidance_response");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_service_name = global::System.Text.Json.JsonEncodedText.Encode("service_name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_service_status = global::System.Text.Json.JsonEncodedText.Encode("service_status");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_generated_at_utc = global::System.Text.Json.JsonEncodedText.Encode("generated_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_statuses = global::System.Text.Json.JsonEncodedText.Encode("statuses");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_notifications = global::System.Text.Json.JsonEncodedText.Encode("notifications");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_watched_apps = global::System.Text.Json.JsonEncodedText.Encode("watched_apps");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_path_permission_requests = global::System.Text.Json.JsonEncodedText.Encode("path_permission_requests");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_unknown_app_candidates = global::System.Text.Json.JsonEncodedText.Encode("unknown_app_candidates");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_approved_apps = global::System.Text.Json.JsonEncodedText.Encode("approved_apps");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_device_lock_command = global::System.Text.Json.JsonEncodedText.Encode("device_lock_command");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_process_close_commands = global::System.Text.Json.JsonEncodedText.Encode("process_close_commands");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_control_result = global::System.Text.Json.JsonEncodedText.Encode("control_result");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_web_verdicts = global::System.Text.Json.JsonEncodedText.Encode("web_verdicts");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_guidance_messages = global::System.Text.Json.JsonEncodedText.Encode("guidance_messages");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_error = global::System.Text.Json.JsonEncodedText.Encode("error");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_process_id = global::System.Text.Json.JsonEncodedText.Encode("process_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_grace_seconds = global::System.Text.Json.JsonEncodedText.Encode("grace_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reason_code = global::System.Text.Json.JsonEncodedText.Encode("reason_code");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_status_message = global::System.Text.Json.JsonEncodedText.Encode("status_message");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_used_seconds = global::System.Text.Json.JsonEncodedText.Encode("used_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_daily_limit_seconds = global::System.Text.Json.JsonEncodedText.Encode("daily_limit_seconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_updated_at_utc = global::System.Text.Json.JsonEncodedText.Encode("updated_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_temporary_unlock_until = global::System.Text.Json.JsonEncodedText.Encode("temporary_unlock_until");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_first_seen_at_utc = global::System.Text.Json.JsonEncodedText.Encode("first_seen_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_last_seen_at_utc = global::System.Text.Json.JsonEncodedText.Encode("last_seen_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_seen_count = global::System.Text.Json.JsonEncodedText.Encode("seen_count");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_active_process_count = global::System.Text.Json.JsonEncodedText.Encode("active_process_count");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_active_process_ids = global::System.Text.Json.JsonEncodedText.Encode("active_process_ids");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schedule_next_change_utc = global::System.Text.Json.JsonEncodedText.Encode("schedule_next_change_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schedule_allowed_after_change = global::System.Text.Json.JsonEncodedText.Encode("schedule_allowed_after_change");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_browser = global::System.Text.Json.JsonEncodedText.Encode("browser");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_extension_version = global::System.Text.Json.JsonEncodedText.Encode("extension_version");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_occurred_at_utc = global::System.Text.Json.JsonEncodedText.Encode("occurred_at_utc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_host = global::System.Text.Json.JsonEncodedText.Encode("host");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_decision_id = global::System.Text.Json.JsonEncodedText.Encode("decision_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_surface = global::System.Text.Json.JsonEncodedText.Encode("surface");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reason = global::System.Text.Json.JsonEncodedText.Encode("reason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_registrable_domain = global::System.Text.Json.JsonEncodedText.Encode("registrable_domain");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_tab_id = global::System.Text.Json.JsonEncodedText.Encode("tab_id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_blocked = global::System.Text.Json.JsonEncodedText.Encode("blocked");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_minimized = global::System.Text.Json.JsonEncodedText.Encode("minimized");
    }
}
#pragma warning restore CS8669
