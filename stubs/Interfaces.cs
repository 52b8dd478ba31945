// Stand-in for the host's interface library (WELNOLIO.Interfaces, .Enums, .Interfaces2): only the
// members that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using WELNOLIO.DrawingTools.Point;
using WELNOLIO.Interfaces.Enums;
using WELNOLIO.Interfaces.Enums.GraphicObjects;

namespace WELNOLIO.Interfaces.Enums
{
    /// <summary>
    /// Declares the enums and interfaces that the plug-in compiles against. They cover simulation
    /// objects with XML save and load and property lookup in a chosen unit system, a flowsheet that
    /// holds those objects by name, and graphic objects with input, output and energy connection
    /// points. Every member is a bare declaration, so nothing here shows how a host implements
    /// them.
    /// </summary>
    public enum SimulationObjectClass { PhysicalProcesses, Compressors_Expanders, PressureChangers, Pipes, Separators, MixersSplitters, Streams, Other }
    public enum PropertyType { ALL, RO, RW, WR }
    public enum PhaseLabel { Mixture, Vapor, Liquid }
    public enum StreamSpec { Temperature_and_Pressure, Pressure_and_Enthalpy }
}

namespace WELNOLIO.Interfaces.Enums.GraphicObjects
{
    public enum ConType { ConIn, ConOut, ConEn }
    public enum ConDir { Right, Left, Up, Down }
}

namespace WELNOLIO.Interfaces
{
    public interface ICustomXMLSerialization
    {
        List<XElement> SaveData();
        bool LoadData(List<XElement> data);
    }

    public interface IUnitsOfMeasure
    {
        string pressure { get; set; }
        string deltaP { get; set; }
        string temperature { get; set; }
        string deltaT { get; set; }
        string massflow { get; set; }
        string molarflow { get; set; }
        string volumetricFlow { get; set; }
        string heatflow { get; set; }
        string distance { get; set; }
        string enthalpy { get; set; }
        string density { get; set; }
        string heat_transf_coeff { get; set; }
    }

    public interface IPropertyPackage
    {
        string Name { get; set; }
        ISimulationObject CurrentMaterialStream { get; set; }
    }

    public interface IFlowsheetOptions
    {
        IUnitsOfMeasure SelectedUnitSystem { get; set; }
        string NumberFormat { get; set; }
    }

    public interface IFlowsheet
    {
        enum MessageType { Information, Warning, GeneralError }
        Dictionary<string, ISimulationObject> SimulationObjects { get; }
        IFlowsheetOptions FlowsheetOptions { get; }
        void ShowMessage(string text, MessageType mtype);
        void CheckStatus();
        void UpdateInterface();
        void DisplayForm(object form);
    }

    public interface ISimulationObject : ICustomXMLSerialization
    {
        string Name { get; set; }
        IGraphicObject GraphicObject { get; set; }
        bool Calculated { get; set; }
        DateTime LastUpdated { get; set; }
        void Calculate(object args = null);
        void SetFlowsheet(IFlowsheet flowsheet);
        IFlowsheet GetFlowsheet();
        string GetDisplayDescription();
        string GetDisplayName();
        string[] GetDefaultProperties();
        object GetPropertyValue(string prop, IUnitsOfMeasure su = null);
        string GetPropertyUnit(string prop, IUnitsOfMeasure su = null);
    }

    public interface IConnectorGraphicObject
    {
        IGraphicObject AttachedFrom { get; set; }
        IGraphicObject AttachedTo { get; set; }
        int AttachedFromConnectorIndex { get; set; }
        int AttachedToConnectorIndex { get; set; }
    }

    public interface IConnectionPoint
    {
        Point Position { get; set; }
        ConType Type { get; set; }
        ConDir Direction { get; set; }
        string ConnectorName { get; set; }
        bool IsAttached { get; set; }
        bool Active { get; set; }
        IConnectorGraphicObject AttachedConnector { get; set; }
    }

    public interface IGraphicObject
    {
        string Name { get; set; }
        string Tag { get; set; }
        string Description { get; set; }
        float X { get; set; }
        float Y { get; set; }
        float Width { get; set; }
        float Height { get; set; }
        bool Calculated { get; set; }
        ISimulationObject Owner { get; set; }
        List<IConnectionPoint> InputConnectors { get; }
        List<IConnectionPoint> OutputConnectors { get; }
        IConnectionPoint EnergyConnector { get; }
        void CreateConnectors(int inCount, int outCount);
        void Draw(object canvas);
    }
}

namespace WELNOLIO.Interfaces2
{
    /// <summary>A unit operation that the host loads from a plug-in assembly.</summary>
    public interface IExternalUnitOperation
    {
        string Name { get; }
        string Description { get; }
        string Prefix { get; }
        object ReturnInstance(string typename);
        void Draw(object g);
        void CreateConnectors();
        void PopulateEditorPanel(object container);
    }
}
