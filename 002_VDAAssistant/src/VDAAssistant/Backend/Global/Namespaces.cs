// Namespaces that the sources import and that hold no type of their own in this build.
namespace VDAAssistant.Backend.Settings { }
namespace VDAAssistant.Backend.Exceptions { }
namespace VDAAssistant.Backend.CheckStep.StepComponent { }
namespace VDAAssistant.Backend.Hotfix { }
namespace VDAAssistant.Backend.BaseObject { }
