namespace WELNOLIO.UnitOperations.PipeNetwork.Classes
{

    /// <summary>
    /// A block of the pipe network. Owner is the unit operation that holds the network.
    /// </summary>
    public interface INetworkObject
    {
        NetworkObjectType NetworkObjType { get; }

        PipeNetworkUnitOperation Owner { get; set; }

        Eto.Forms.Form GetNetworkObjectEditor();
    }

    public enum NetworkObjectType
    {
        Source,
        Sink,
        Node,
        Compressor,
        Pipe,
        Valve,
        Pump,
        Separator,
        Bridge,
        FlowSheetObject
    }

    /// <summary>
    /// What a source or sink fixes. A pressure-and-flow spec counts as two specs.
    /// </summary>
    public enum BoundarySpecification
    {
        None,
        Pressure,
        MassFlow,
        MolarFlow,
        VolumetricFlow,
        PressureAndMassFlow,
        PressureAndMolarFlow,
        PressureAndVolumetricFlow
    }

    public enum NetworkSolver
    {
        Simplex,
        IPOPT,
        NewtonFull,
        NewtonSimplified
    }

}
