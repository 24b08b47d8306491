namespace Qualarix.AppFirewall.Service.Properties {
    /// <summary>
    ///   فئة موارد مكتوبة بقوة للبحث عن سلاسل مترجمة وما إلى ذلك.
    /// </summary>
    // StronglyTypedResourceBuilder فئة تم إنشاؤها تلقائيًا من خلال الأداة باستخدام الأداة مثل ResGen أو Visual Studio.
    // لإضافة أو إزالة عضو، قم بتحرير ملف .ResX ثم أعد تشغيل ResGen
    // باستخدام خيار /str أو أعد إنشاء مشروع VS الخاص بك.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   إرجاع مثيل ResourceManager المخزن مؤقتًا والذي تستخدمه هذه الفئة.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Qualarix.AppFirewall.Service.Properties.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   تجاوز خاصية CurrentUICulture الخاصة بمؤشر ترابط لهذا 
        ///   مؤشر الترابط الحالي كافة عمليات البحث عن الموارد باستخدام فئة التعيين القوية هذه.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AskModeOverriddenByPolicyPrefix {
            get {
                return ResourceManager.GetString("AskModeOverriddenByPolicyPrefix", resourceCulture);
            }
        }
        
        internal static string AttributedByPathOnly {
            get {
                return ResourceManager.GetString("AttributedByPathOnly", resourceCulture);
            }
        }
        
        internal static string AttributedPerProcess {
            get {
                return ResourceManager.GetString("AttributedPerProcess", resourceCulture);
            }
        }
        
        internal static string BaseRuleDefenderAntivirus {
            get {
                return ResourceManager.GetString("BaseRuleDefenderAntivirus", resourceCulture);
            }
        }
        
        internal static string BaseRuleDefenderCore {
            get {
                return ResourceManager.GetString("BaseRuleDefenderCore", resourceCulture);
            }
        }
        
        internal static string BaseRuleKernel {
            get {
                return ResourceManager.GetString("BaseRuleKernel", resourceCulture);
            }
        }
        
        internal static string BaseRuleLockdown {
            get {
                return ResourceManager.GetString("BaseRuleLockdown", resourceCulture);
            }
        }
        
        internal static string BaseRuleLsa {
            get {
                return ResourceManager.GetString("BaseRuleLsa", resourceCulture);
            }
        }
        
        internal static string BaseRuleServiceHost {
            get {
                return ResourceManager.GetString("BaseRuleServiceHost", resourceCulture);
            }
        }
        
        internal static string BatchRequestEmpty {
            get {
                return ResourceManager.GetString("BatchRequestEmpty", resourceCulture);
            }
        }
        
        internal static string BatchRuleCountInvalid {
            get {
                return ResourceManager.GetString("BatchRuleCountInvalid", resourceCulture);
            }
        }
        
        internal static string BytesDontMeanAllowed {
            get {
                return ResourceManager.GetString("BytesDontMeanAllowed", resourceCulture);
            }
        }
        
        internal static string CantTellExactlyPrefix {
            get {
                return ResourceManager.GetString("CantTellExactlyPrefix", resourceCulture);
            }
        }
        
        internal static string CantTellHostedApp {
            get {
                return ResourceManager.GetString("CantTellHostedApp", resourceCulture);
            }
        }
        
        internal static string CantTellNewerProcess {
            get {
                return ResourceManager.GetString("CantTellNewerProcess", resourceCulture);
            }
        }
        
        internal static string CantTellSharedHost {
            get {
                return ResourceManager.GetString("CantTellSharedHost", resourceCulture);
            }
        }
        
        internal static string CaptureDescription {
            get {
                return ResourceManager.GetString("CaptureDescription", resourceCulture);
            }
        }
        
        internal static string CaptureDescriptionWithDns {
            get {
                return ResourceManager.GetString("CaptureDescriptionWithDns", resourceCulture);
            }
        }
        
        internal static string CaptureInterrupted {
            get {
                return ResourceManager.GetString("CaptureInterrupted", resourceCulture);
            }
        }
        
        internal static string CaptureMaintenanceFailedPrefix {
            get {
                return ResourceManager.GetString("CaptureMaintenanceFailedPrefix", resourceCulture);
            }
        }
        
        internal static string ChangeRecordNotFound {
            get {
                return ResourceManager.GetString("ChangeRecordNotFound", resourceCulture);
            }
        }
        
        internal static string CheckedCurrentFileSuffix {
            get {
                return ResourceManager.GetString("CheckedCurrentFileSuffix", resourceCulture);
            }
        }
        
        internal static string ClientImageUnreadable {
            get {
                return ResourceManager.GetString("ClientImageUnreadable", resourceCulture);
            }
        }
        
        internal static string ClientNotProductApp {
            get {
                return ResourceManager.GetString("ClientNotProductApp", resourceCulture);
            }
        }
        
        internal static string ClientProcessOpenFailedPrefix {
            get {
                return ResourceManager.GetString("ClientProcessOpenFailedPrefix", resourceCulture);
            }
        }
        
        internal static string ClientProcessUnreadable {
            get {
                return ResourceManager.GetString("ClientProcessUnreadable", resourceCulture);
            }
        }
        
        internal static string ClientTokenUnreadable {
            get {
                return ResourceManager.GetString("ClientTokenUnreadable", resourceCulture);
            }
        }
        
        internal static string DecisionBlocked {
            get {
                return ResourceManager.GetString("DecisionBlocked", resourceCulture);
            }
        }
        
        internal static string DnsEventParseFailedPrefix {
            get {
                return ResourceManager.GetString("DnsEventParseFailedPrefix", resourceCulture);
            }
        }
        
        internal static string DomainObservedAtFormat {
            get {
                return ResourceManager.GetString("DomainObservedAtFormat", resourceCulture);
            }
        }
        
        internal static string EnableRequestChangedFields {
            get {
                return ResourceManager.GetString("EnableRequestChangedFields", resourceCulture);
            }
        }
        
        internal static string EventHasNoPid {
            get {
                return ResourceManager.GetString("EventHasNoPid", resourceCulture);
            }
        }
        
        internal static string FilterGoneFormat {
            get {
                return ResourceManager.GetString("FilterGoneFormat", resourceCulture);
            }
        }
        
        internal static string FilterNameNotRuleId {
            get {
                return ResourceManager.GetString("FilterNameNotRuleId", resourceCulture);
            }
        }
        
        internal static string FilterSourceFormat {
            get {
                return ResourceManager.GetString("FilterSourceFormat", resourceCulture);
            }
        }
        
        internal static string HistoryFileIsLink {
            get {
                return ResourceManager.GetString("HistoryFileIsLink", resourceCulture);
            }
        }
        
        internal static string HistoryFileNoOwner {
            get {
                return ResourceManager.GetString("HistoryFileNoOwner", resourceCulture);
            }
        }
        
        internal static string HistoryFileOwnerUntrusted {
            get {
                return ResourceManager.GetString("HistoryFileOwnerUntrusted", resourceCulture);
            }
        }
        
        internal static string HistoryFolderIsLink {
            get {
                return ResourceManager.GetString("HistoryFolderIsLink", resourceCulture);
            }
        }
        
        internal static string HistoryFolderNoOwner {
            get {
                return ResourceManager.GetString("HistoryFolderNoOwner", resourceCulture);
            }
        }
        
        internal static string HistoryFolderNotAdminCreated {
            get {
                return ResourceManager.GetString("HistoryFolderNotAdminCreated", resourceCulture);
            }
        }
        
        internal static string HistoryRequestEmpty {
            get {
                return ResourceManager.GetString("HistoryRequestEmpty", resourceCulture);
            }
        }
        
        internal static string InProgress {
            get {
                return ResourceManager.GetString("InProgress", resourceCulture);
            }
        }
        
        internal static string LastProcessEndedBeforeConfirm {
            get {
                return ResourceManager.GetString("LastProcessEndedBeforeConfirm", resourceCulture);
            }
        }
        
        internal static string LiveListRolledOver {
            get {
                return ResourceManager.GetString("LiveListRolledOver", resourceCulture);
            }
        }
        
        internal static string LockdownRuleInbound {
            get {
                return ResourceManager.GetString("LockdownRuleInbound", resourceCulture);
            }
        }
        
        internal static string LockdownRuleOutbound {
            get {
                return ResourceManager.GetString("LockdownRuleOutbound", resourceCulture);
            }
        }
        
        internal static string NewProgramNoticeFailedPrefix {
            get {
                return ResourceManager.GetString("NewProgramNoticeFailedPrefix", resourceCulture);
            }
        }
        
        internal static string NewRuleEmpty {
            get {
                return ResourceManager.GetString("NewRuleEmpty", resourceCulture);
            }
        }
        
        internal static string NoAccessibleProgramFile {
            get {
                return ResourceManager.GetString("NoAccessibleProgramFile", resourceCulture);
            }
        }
        
        internal static string NoCaptureIntervals {
            get {
                return ResourceManager.GetString("NoCaptureIntervals", resourceCulture);
            }
        }
        
        internal static string NoPacketContents {
            get {
                return ResourceManager.GetString("NoPacketContents", resourceCulture);
            }
        }
        
        internal static string ObservedResolution {
            get {
                return ResourceManager.GetString("ObservedResolution", resourceCulture);
            }
        }
        
        internal static string OnlyAdministratorsCanChange {
            get {
                return ResourceManager.GetString("OnlyAdministratorsCanChange", resourceCulture);
            }
        }
        
        internal static string OnlyLocalRulesEditable {
            get {
                return ResourceManager.GetString("OnlyLocalRulesEditable", resourceCulture);
            }
        }
        
        internal static string PlanEmpty {
            get {
                return ResourceManager.GetString("PlanEmpty", resourceCulture);
            }
        }
        
        internal static string PlanMissingOrDone {
            get {
                return ResourceManager.GetString("PlanMissingOrDone", resourceCulture);
            }
        }
        
        internal static string PreviewOutdated {
            get {
                return ResourceManager.GetString("PreviewOutdated", resourceCulture);
            }
        }
        
        internal static string ProcessExitedOrUnreadable {
            get {
                return ResourceManager.GetString("ProcessExitedOrUnreadable", resourceCulture);
            }
        }
        
        internal static string ProcessReusedOrLate {
            get {
                return ResourceManager.GetString("ProcessReusedOrLate", resourceCulture);
            }
        }
        
        internal static string ProgramHistoryRequestEmpty {
            get {
                return ResourceManager.GetString("ProgramHistoryRequestEmpty", resourceCulture);
            }
        }
        
        internal static string PromptAlreadyHandled {
            get {
                return ResourceManager.GetString("PromptAlreadyHandled", resourceCulture);
            }
        }
        
        internal static string PromptHandlingFailedPrefix {
            get {
                return ResourceManager.GetString("PromptHandlingFailedPrefix", resourceCulture);
            }
        }
        
        internal static string RecordOutdated {
            get {
                return ResourceManager.GetString("RecordOutdated", resourceCulture);
            }
        }
        
        internal static string RecordSaveFailedPrefix {
            get {
                return ResourceManager.GetString("RecordSaveFailedPrefix", resourceCulture);
            }
        }
        
        internal static string RequestEmpty {
            get {
                return ResourceManager.GetString("RequestEmpty", resourceCulture);
            }
        }
        
        internal static string RequestIdInvalid {
            get {
                return ResourceManager.GetString("RequestIdInvalid", resourceCulture);
            }
        }
        
        internal static string ResultDiffersFromPreview {
            get {
                return ResourceManager.GetString("ResultDiffersFromPreview", resourceCulture);
            }
        }
        
        internal static string ResultDiffersFromPreviewPrefix {
            get {
                return ResourceManager.GetString("ResultDiffersFromPreviewPrefix", resourceCulture);
            }
        }
        
        internal static string RuleNotRepresentable {
            get {
                return ResourceManager.GetString("RuleNotRepresentable", resourceCulture);
            }
        }
        
        internal static string RuleStillExists {
            get {
                return ResourceManager.GetString("RuleStillExists", resourceCulture);
            }
        }
        
        internal static string RuleStillExistsPrefix {
            get {
                return ResourceManager.GetString("RuleStillExistsPrefix", resourceCulture);
            }
        }
        
        internal static string ServiceInitializationFailedPrefix {
            get {
                return ResourceManager.GetString("ServiceInitializationFailedPrefix", resourceCulture);
            }
        }
        
        internal static string ServiceStateDamagedFormat {
            get {
                return ResourceManager.GetString("ServiceStateDamagedFormat", resourceCulture);
            }
        }
        
        internal static string ServiceStateFromNewerVersion {
            get {
                return ResourceManager.GetString("ServiceStateFromNewerVersion", resourceCulture);
            }
        }
        
        internal static string SettingsRequestEmpty {
            get {
                return ResourceManager.GetString("SettingsRequestEmpty", resourceCulture);
            }
        }
        
        internal static string SignatureNotChecked {
            get {
                return ResourceManager.GetString("SignatureNotChecked", resourceCulture);
            }
        }
        
        internal static string TemporaryAllowRulePrefix {
            get {
                return ResourceManager.GetString("TemporaryAllowRulePrefix", resourceCulture);
            }
        }
        
        internal static string UnfinishedRecordCheckRules {
            get {
                return ResourceManager.GetString("UnfinishedRecordCheckRules", resourceCulture);
            }
        }
        
        internal static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        internal static string UnknownServiceRequest {
            get {
                return ResourceManager.GetString("UnknownServiceRequest", resourceCulture);
            }
        }
        
        internal static string UnnamedFilter {
            get {
                return ResourceManager.GetString("UnnamedFilter", resourceCulture);
            }
        }
        
        internal static string WaitingForFilter {
            get {
                return ResourceManager.GetString("WaitingForFilter", resourceCulture);
            }
        }
        
        internal static string WfpCloseFailedPrefix {
            get {
                return ResourceManager.GetString("WfpCloseFailedPrefix", resourceCulture);
            }
        }
        
        internal static string WfpEventsDisabled {
            get {
                return ResourceManager.GetString("WfpEventsDisabled", resourceCulture);
            }
        }
        
        internal static string WfpUnsubscribeFailedPrefix {
            get {
                return ResourceManager.GetString("WfpUnsubscribeFailedPrefix", resourceCulture);
            }
        }
        
        internal static string WriteUnconfirmed {
            get {
                return ResourceManager.GetString("WriteUnconfirmed", resourceCulture);
            }
        }
    }
}
