// Stand-in for NI TestStand's sequence files, which these machines lack: only the members that
// RENDANOR's TsController calls, over a small XML format of its own (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using NationalInstruments.TestStand.Interop.AdapterAPI;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum StepGroups { StepGroup_Setup, StepGroup_Main, StepGroup_Cleanup }

    public class SequenceFile
    {
        private readonly XDocument document;

        private readonly Sequence[] sequences;

        internal SequenceFile(Engine engine, string path)
        {
            this.Path = path;
            this.document = XDocument.Load(path);
            if( this.document.Root.Name != "SequenceFile" )
            {
                throw new FormatException($"'{path}' is not a sequence file.");
            }
            this.sequences = this.document.Root.Elements("Sequence").Select(x => new Sequence(engine, x)).ToArray();
        }

        public string Path { get; }

        public int NumSequences => this.sequences.Length;

        public Sequence GetSequence(int index)
        {
            return this.sequences[index];
        }

        public void Save(string path)
        {
            this.document.Save(path);
        }

        /// <summary>The stand-in's modules hold nothing, so there is nothing to unload.</summary>
        public void UnloadModules()
        {
        }
    }

    public class Sequence
    {
        private readonly Engine engine;

        private readonly XElement element;

        internal Sequence(Engine engine, XElement element)
        {
            this.engine = engine;
            this.element = element;
        }

        public int GetNumSteps(StepGroups group)
        {
            return this.Steps(group).Count();
        }

        public Step GetStep(int index, StepGroups group)
        {
            return new Step(this.engine, this.Steps(group).ElementAt(index));
        }

        // A group's steps stand in an element named after it: Setup, Main or Cleanup.
        private IEnumerable<XElement> Steps(StepGroups group)
        {
            return this.element.Elements(group.ToString().Replace("StepGroup_", "")).Elements("Step");
        }
    }

    public class Step
    {
        private readonly Engine engine;

        private readonly XElement element;

        internal Step(Engine engine, XElement element)
        {
            this.engine = engine;
            this.element = element;
        }

        public string Name => (string)this.element.Attribute("Name");

        public string AdapterKeyName => (string)this.element.Attribute("Adapter");

        /// <summary>A LabVIEWModule for steps of the "G Flexible VI Adapter", else null.</summary>
        public object Module => this.AdapterKeyName == "G Flexible VI Adapter" ? new LabVIEWModule(this.engine, this.element) : null;

        public PropertyObject AsPropertyObject()
        {
            return new PropertyObject(this.element);
        }
    }

    public class PropertyObject
    {
        private readonly XElement element;

        internal PropertyObject(XElement element)
        {
            this.element = element;
        }

        /// <summary>The Value of the Property element named lookupString; throws when there is none.</summary>
        public string GetValString(string lookupString, int options)
        {
            return (string)this.element.Elements("Property").Single(x => (string)x.Attribute("Name") == lookupString).Attribute("Value");
        }
    }
}

namespace NationalInstruments.TestStand.Interop.AdapterAPI
{
    using NationalInstruments.TestStand.Interop.API;

    public class LabVIEWModule
    {
        private readonly Engine engine;

        private readonly XElement step;

        internal LabVIEWModule(Engine engine, XElement step)
        {
            this.engine = engine;
            this.step = step;
        }

        /// <summary>
        /// Replaces the step's parameters with those of its VI, a text file that lists them one a
        /// line; throws when the VI cannot be found or read.
        /// </summary>
        public void LoadPrototype(bool options)
        {
            string viPath = new PropertyObject(this.step).GetValString("TS.SData.ViCall.VIPath", 0);
            string foundPath;
            FindPathStatusValues status;
            this.engine.FindPath(viPath, out foundPath, out status);
            if( status == FindPathStatusValues.FindPath_FileNotFound )
            {
                throw new FileNotFoundException($"VI '{viPath}' not found.");
            }
            string[] parameters = File.ReadAllLines(foundPath).Where(x => x.Trim() != "").ToArray();

            this.step.Elements("Parameter").Remove();
            this.step.Add(parameters.Select(x => new XElement("Parameter", x)));
        }
    }
}
