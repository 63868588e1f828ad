namespace Contracts.Domain.Enums;

public enum ToolType
{
    /// <summary>
    /// Members have no explicit numbers, so only appending keeps existing numbers stable.
    /// Consolidated tools such as RepoFs and PackageManager sit beside the older single-purpose
    /// members, so both kinds of id remain valid.
    /// </summary>
    ReadFile,
    OpenFile,
    EditFile,
    AddFile,
    DeleteFile,
    RenameFile,
    MoveFile,
    AddDirectory,
    DeleteDirectory,
    MoveDirectory,
    RenameDirectory,
    Find,
    FindAndReplace,
    UpdateProjectConfig,
    AddDefinitions,
    UpdateDefinitions,
    DeleteDefinitions,
    AddUserTypes,
    UpdateUserTypes,
    DeleteUserTypes,
    UpdateTermDefinitions,
    UpdateOverview,
    UpdateDevicePlatformPosture,
    AddWorkflow,
    UpdateWorkflow,
    DeleteWorkflow,
    GetCodeFileSource,
    GetArtifactSource,
    ChatWithUser,
    Finish,
    AddArtifactChange,
    GetCallStackByManagerAndMethod,
    GetStoreDetails,
    AddVolatilityAssessment,
    UpdateArtifactChange,
    ShowQuestionnaireToUser,

    AddResource,
    UpdateResources,
    DeleteResource,

    RunValidationScripts,

    // Changed-files tool (branch diff vs main).
    ListChangedFiles,
    GetFileDiffs,
    GetProjectFileTree,

    // Package search tool (NuGet + NPM)
    SearchNugetPackages,
    SearchNpmPackages,
    AddNugetPackage,
    AddNpmPackage,

    //AppControl backend/frontend/AI tool
    StartApp,
    StopApp,
    GetAppStatus,
    RequestUploadAttachment,

    // Consolidated repo filesystem tool
    RepoFs,

    // Consolidated package manager tool (search + add)
    PackageManager,

    // Consolidated internal app control tool
    AppControl,

    // Consolidated task ledger tool (legacy ids kept as aliases until prompts migrate)
    SetWorkflowPlanned,
    AddPlanningTask,
    UpdatePlanningTask,
    DeletePlanningTask,

    // Batched design file put (GCS) tool.
    UpdateDesign,

    // Read-only documentation for documentTypes.
    ReadMe,

    // Task queue and checklist tools (consolidated from 30+ legacy task CRUD tools)
    GetTaskQueue,         // read-only: list queue items by state filter
    /// <summary>
    /// Write operation; it sits among read-only queue tools.
    /// </summary>
    StartTask,            //write ops
    TaskChecklist,        // item ops: Add | Update | Delete | Reorder | SetDone
    GetWorkflowDetails,   // read-only: workflow info for planning/triage
    GetWorkflowList,      // read-only: list workflows with states and task links
    GetTaskDetails,       // read-only: task queue metadata for implementation
    FinishInitialPlanning,  // task planner: end planning session
    ReadConfigs,          // read-only: show current build/test/refresh config
    StoreTaskCompletionReport, // UpdatingTask: persist execution report for reconciliation
    InitiateTaskCompletionReview, // UpdatingTask: compare reports vs committed changes
    ReconcileWorkflowImplemented, // UpdatingTask: set workflow completed when tasks done
    ResolveWorkflowPendingAsImplemented, // UpdatingTask: resolve workflow that stayed Pending despite completed tasks (optional notes)
    AcknowledgeTaskPlanningCompletionReports, // Task planner: after final create/update, bulk-acks open reports for tasks in the workflow (title resubmit pairing)

    GetCompletedTasksPage,

    // Batched repo filesystem tool
    BatchedRepoFs,
    ListReferenceDocuments,
    GetReferenceDocument,
    GetReferenceDocumentAttachments,

    // Observability tools (build/run logs, console, and network snapshots).
    GetBuildLogs,
    GetConsoleLogs,
    GetNetworkLogs,
    GetNetworkRequestFullBodies,
    ReadCallStack,

    // Semantic class lookup tool.
    SemanticClassReadOperation,
    ListInterfaceImplementations,
    GetReferences,

    // Dispatches shadcn CLI via node API (guardrailed verbs + add).
    Shadcn,

    // Main-agent delegation (GCS sub-agent transcripts).
    EngageSubAgent,
    ReturnSubAgentResult,

    // Organization Context Session tools
    UpdateOrganizationAbout,
    UpdateOrganizationNarrativeSections,
    UpdateOrganizationRoles,
    UpdateOrganizationBusinessConcepts,
    UpdateOrganizationSystems,
    UpdateOrganizationProcesses,
    UpdateOrganizationInterviewChecklist,
    FinishOrganizationContextSession,


    // Owner Software Definition Session tools
    UpdateOwnerSoftwareDefinitionOverview,
    UpdateOwnerSoftwareDefinitionWorkflows,
    UpdateOwnerSoftwareDefinitionUserTypes,
    UpdateOwnerSoftwareDefinitionDefinitions,
    FinishOwnerSoftwareDefinitionSession,

    // Design Brief tools (Design Brief Agent)
    UpdateDesignBrief,
    SetDesignBriefSupplement,

    // Version / Requirements Coordinator tools (v1)
    UpdateVersionOverview,
    AddVersionWorkflow,
    UpdateVersionWorkflow,
    DeleteVersionWorkflow,
    UpdateVersionUserTypes,
    UpdateVersionDefinitions,
    UpdateVersionDevicePlatformPosture,
    GetVersionPreviewMetadata,
    PerformVersionPreviewAction,
    CaptureVersionPreviewScreenshot,
    VersionChecklist,
    UpdateVersionWorkflowImplementedDetails,

    // Coordinator-only: repeat live version workflows + planning-task triage (see CodeWriterToolsFactory).
    GetCurrentVersionSystemContext,
    FinishVersionRequirementsCoordinator,

    // Planned version tasks (staging only; promoted to Task Queue at deploy)
    AddVersionPlanningTask,
    UpdateVersionPlanningTask,
    DeleteVersionPlanningTask,
    SetVersionWorkflowPlanned,
    GetVersionTaskQueue,
    GetVersionTaskDetails,
    FinishVersionTaskPlanning,
}
