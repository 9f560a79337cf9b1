using Daltarel.Core.Model;

namespace Daltarel.Core.Engine;

public sealed partial class AppModel {
    /// The crop gates the image can be cropped by: "full", "texture", or
    /// "none", which cuts nothing.
    public static readonly string[] CropGates = ["full", "texture", "none"];

    /// What is used when the project doesn't say — the user's last choice,
    /// kept in the app settings, else `"full"`.
    public static string DefaultCropGate {
        // Cached: the setting is read once, not per frame.
        get => field ??= new AppSettings().GetString("cropGate") is {} s && CropGates.Contains(s) ? s : "full";
        // The setter writes through at once. The getter reads the stored value only on first use,
        // and an unknown value reads as "full".
        set { field = value; var settings = new AppSettings(); settings.Set("cropGate", value); settings.Save(); }
    }

    /// The project's own gate, else the default.
    public string CropGate => Project.CropGate ?? DefaultCropGate;
    /// Sets the gate for the project and as the default; one undo step, and
    /// every frame is redrawn.
    public void SetCropGate(string v) {
        // The default follows every choice, even one the project already has, so new projects pick
        // it up.
        DefaultCropGate = v;
        if (Project.CropGate == v) return;
        RegisterUndo(Loc.T("undo.cropGate"));
        Project.CropGate = v;
        CropGateChanged?.Invoke();
        // The gate affects every frame, so each one is told to redraw.
        foreach (var f in Project.Frames) FrameChanged?.Invoke(f.Id);
        Changed?.Invoke();
    }
}
