// Stand-in for namespaces of DOTween and the studio framework that the game names in using lines but takes nothing from.
// They are empty; an empty namespace exists only inside one compilation, so src/Water.csproj compiles this file.
namespace DG.Tweening.Core { }
namespace DG.Tweening.Plugins { }
namespace DG.Tweening.Plugins.Options { }
namespace Five.Module.Network { }
namespace Five.Module.Ads { }
namespace Five.Module.Log { }
namespace Five.Module.Video { }
