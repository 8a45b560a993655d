// The task, taskboard and catalog namespaces that the sequencing code imports. Their types live
// in IxvoRia.Api.Services (ITaskHandler, ITaskQueue, ITaskRecoveryParticipant …) and
// IxvoRia.Api.Data (SeededChannels); the declarations below only let those imports resolve.

namespace IxvoRia.Api.Tasks { }

namespace IxvoRia.Api.Core.Taskboard { }

namespace IxvoRia.Api.Catalogs { }
