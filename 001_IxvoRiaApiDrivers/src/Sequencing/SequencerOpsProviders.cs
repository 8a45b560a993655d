namespace IxvoRia.Api.Drivers.Sequencing;

using IxvoRia.Api.Drivers.Workshop;

/// <summary>Supplies mount operations for one telescope type.</summary>
public interface IMountOpsProvider : ISequencerOpsProvider<IMountOps>;

/// <summary>Supplies camera operations for one telescope type.</summary>
public interface ICameraOpsProvider : ISequencerOpsProvider<ICameraOps>;

/// <summary>Supplies filter wheel operations for one telescope type.</summary>
public interface IFilterWheelOpsProvider : ISequencerOpsProvider<IFilterWheelOps>;

/// <summary>Supplies guiding operations for one telescope type.</summary>
public interface IGuidingOpsProvider : ISequencerOpsProvider<IGuidingOps>;

/// <summary>Supplies focuser operations for one telescope type.</summary>
public interface IFocuserOpsProvider : ISequencerOpsProvider<IFocuserOps>;

/// <summary>Supplies flat panel operations for one telescope type.</summary>
public interface IFlatPanelOpsProvider : ISequencerOpsProvider<IFlatPanelOps>;

/// <summary>Marks a provider as the owner of one ops interface (e.g. <see cref="IMountOps"/>) for its driver.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class OwnsSequencerOpsAttribute(Type opsInterface) : Attribute
{
    public Type OpsInterface { get; } = opsInterface;
}

/// <summary>Flat operation ids, one constant per <see cref="SequencerOperations"/> entry.</summary>
public static class SequencerOperationIds
{
    public const string MountSlew = SequencerOperations.Mount.Slew;
    public const string MountPark = SequencerOperations.Mount.Park;
    public const string MountUnpark = SequencerOperations.Mount.Unpark;
    public const string MountGoHome = SequencerOperations.Mount.GoHome;
    public const string MountSetTracking = SequencerOperations.Mount.SetTracking;
    public const string MountStop = SequencerOperations.Mount.Stop;
    public const string MountReadState = SequencerOperations.Mount.ReadState;
    public const string MountCenter = SequencerOperations.Mount.Center;
    public const string MountMeasurePolarAlignment = SequencerOperations.Mount.MeasurePolarAlignment;
    public const string CameraCaptureAndSave = SequencerOperations.Camera.CaptureAndSave;
    public const string CameraSetTemperature = SequencerOperations.Camera.SetTemperature;
    public const string CameraReadTemperature = SequencerOperations.Camera.ReadTemperature;
    public const string CameraCoolTo = SequencerOperations.Camera.CoolTo;
    public const string CameraWarm = SequencerOperations.Camera.Warm;
    public const string CameraAbortExposure = SequencerOperations.Camera.AbortExposure;
    public const string GuidingStart = SequencerOperations.Guiding.Start;
    public const string GuidingStop = SequencerOperations.Guiding.Stop;
    public const string GuidingDither = SequencerOperations.Guiding.Dither;
    public const string GuidingClearCalibration = SequencerOperations.Guiding.ClearCalibration;
    public const string FocuserGetPosition = SequencerOperations.Focuser.GetPosition;
    public const string FocuserMove = SequencerOperations.Focuser.Move;
    public const string FocuserAutofocus = SequencerOperations.Focuser.Autofocus;
}
