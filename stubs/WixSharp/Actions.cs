// Stand-in for WixSharp's custom action model (ManagedAction, ElevatedManagedAction, Return, When, Step, Condition):
// it holds what the builder sets and describes each action the way the WiX toolset would schedule it.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace WixSharp
{
    public delegate ActionResult CustomActionMethod(Session session);

    public enum Return
    {
        check,
        ignore,
        asyncWait,
        asyncNoWait
    }

    public enum When
    {
        Before,
        After
    }

    public enum Execute
    {
        immediate,
        deferred
    }

    public class Step
    {
        private Step(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static readonly Step InstallFiles = new Step("InstallFiles");
        public static readonly Step StopServices = new Step("StopServices");
        public static readonly Step RemoveFiles = new Step("RemoveFiles");
        public static readonly Step InstallFinalize = new Step("InstallFinalize");

        public override string ToString() => Value;
    }

    public class Condition
    {
        private Condition(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static readonly Condition NOT_Installed = new Condition("NOT Installed");
        public static readonly Condition BeingUninstalledAndNotBeingUpgraded = new Condition("(REMOVE=\"ALL\") AND (NOT UPGRADINGPRODUCTCODE)");

        public static Condition Create(string value) => new Condition(value);

        public override string ToString() => Value;
    }

    public abstract class Action : WixEntity
    {
        public Return Return { get; protected set; }

        public When When { get; protected set; }

        public Step Step { get; protected set; }

        public Condition Condition { get; protected set; }

        internal abstract string Describe();
    }

    /// <summary>
    /// A custom action implemented by a [CustomAction] method; immediate unless elevated.
    /// </summary>
    public class ManagedAction : Action
    {
        /// <summary>
        /// The properties every managed action gets in its CustomActionData, besides UsesProperties.
        /// </summary>
        public const string DefaultUsesProperties = "INSTALLDIR";

        public ManagedAction(CustomActionMethod action, Return returnType, When when, Step step, Condition condition)
        {
            Method = action;
            Name = action.Method.Name;
            Return = returnType;
            When = when;
            Step = step;
            Condition = condition;
        }

        public CustomActionMethod Method { get; }

        public Execute Execute { get; protected set; } = Execute.immediate;

        public bool Impersonate { get; protected set; } = true;

        public string UsesProperties { get; set; }

        /// <summary>
        /// The CustomActionData the action receives: "name=value" entries, a bare name passing that property's value ([name]).
        /// </summary>
        public IDictionary<string, string> CustomActionData
        {
            get
            {
                var data = new Dictionary<string, string>();
                foreach (var entry in (DefaultUsesProperties + "," + UsesProperties).Split(',').Select(e => e.Trim()).Where(e => e.Length > 0))
                {
                    var separator = entry.IndexOf('=');
                    var name = separator < 0 ? entry : entry.Substring(0, separator).Trim();
                    data[name] = separator < 0 ? $"[{name}]" : entry.Substring(separator + 1).Trim();
                }

                return data;
            }
        }

        internal override string Describe()
        {
            var data = Execute == Execute.deferred
                ? " Data: " + string.Join("; ", CustomActionData.Select(e => $"{e.Key}={e.Value}"))
                : string.Empty;
            return $"Action: {Method.Method.DeclaringType.FullName}.{Name} ({Execute}, {(Impersonate ? "impersonated" : "elevated")}, Return={Return}) {When} {Step} Condition: {Condition}{data}";
        }
    }

    /// <summary>
    /// A deferred managed action that runs without impersonation (as LocalSystem).
    /// </summary>
    public class ElevatedManagedAction : ManagedAction
    {
        public ElevatedManagedAction(CustomActionMethod action, Return returnType, When when, Step step, Condition condition)
            : base(action, returnType, when, step, condition)
        {
            Execute = Execute.deferred;
            Impersonate = false;
        }
    }
}
