/*
 * Maps one scheduled job to a row of the b_Scheduler table and runs it by creating an
 * IBXAgentExecutor from the stored class and assembly names. The nested Scheme lists the columns,
 * and the entity's properties read and write them through the same string keys. Parameters are
 * held as a lazily deserialized bag. Every Create and Update serializes that bag back to a string,
 * stamps LastUpdated and then calls BXScheduler.Check. Execute builds the executor and hands it
 * this agent and its parameters, while SetClassNameAndAssembly fills in both names from a Type.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web.Configuration;
using System.Runtime.Remoting;
using System.Reflection;
using Nordenex.IO;
using Nordenex;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Services.Js;
using Nordenex.Modules;

namespace Nordenex.Services
{
    public class BXSchedulerAgent : BXEntity<BXSchedulerAgent, BXSchedulerAgentCollection, BXSchedulerAgent.Scheme>
    {
        public class Scheme : BXScheme<Scheme> {
            public Scheme() {
                // Columns live in b_Scheduler under the alias sch. Each AddField key is the name
                // used by GetField and by the entity's GetValue and SetValue calls.
                SetTable("b_Scheduler", "sch");
                
                #region поля

                #region Id

                AddField("Id", new BXTableField("id", SqlDbType.Int, 0, false, true, true));

                #endregion
                #region Name

                AddField(
                    "Name",
                    new BXTableField("name", SqlDbType.NVarChar, 128, false, string.Empty)
                );

                #endregion
                #region ClassName

                AddField(
                    "ClassName",
                    new BXTableField("classname", SqlDbType.NVarChar, 128, false, string.Empty)
                );

                #endregion
                #region Assembly

                AddField(
                    "Assembly",
                    new BXTableField("assembly", SqlDbType.NVarChar, 128, false, string.Empty)
                );

                #endregion
                #region Parameters

                AddField(
                    "Parameters",
                    new BXTableField("parameters", SqlDbType.NVarChar, false, string.Empty)
                );

                #endregion
                #region StartTime

                // The default start time is computed once, when this constructor runs, as the
                // current time plus 15 minutes.
                AddField(
                    "StartTime",
                    new BXTableField("starttime", SqlDbType.DateTime, false, DateTime.Now.AddMinutes(15))
                );

                #endregion
                #region Periodic

                AddField(
                    "Periodic",
                    new BXTableField("periodic", SqlDbType.Bit, false, 0)
                );

                #endregion
                #region Period

                AddField(
                    "Period",
                    new BXTableField("period", SqlDbType.Int, false, 0)
                );

                #endregion
                #region Active

                AddField(
                    "Active",
                    new BXTableField("active", SqlDbType.Bit, false, 1)
                );

                #endregion
                #region LastUpdated

                AddField(
                    "LastUpdated",
                    new BXTableField("last_updated", SqlDbType.DateTime, false)
                );

                #endregion

                #endregion
            }

            #region Поля

            /// <summary>
            /// Each accessor returns the field registered in the constructor under the same key, so
            /// the keys here must match those passed to AddField.
            /// </summary>
            public BXSchemeFieldBase Id
            {
                get { return GetField("Id"); }
            }

            public BXSchemeFieldBase Name
            {
                get { return GetField("Name"); }
            }

            public BXSchemeFieldBase ClassName
            {
                get { return GetField("ClassName"); }
            }

            public BXSchemeFieldBase Assembly
            {
                get { return GetField("Assembly"); }
            }

            public BXSchemeFieldBase Parameters
            {
                get { return GetField("Parameters"); }
            }

            public BXSchemeFieldBase StartTime
            {
                get { return GetField("StartTime"); }
            }


            public BXSchemeFieldBase Periodic
            {
                get { return GetField("Periodic"); }
            }

            public BXSchemeFieldBase Period
            {
                get { return GetField("Period"); }
            }

            public BXSchemeFieldBase Active
            {
                get { return GetField("Active"); }
            }

            public BXSchemeFieldBase LastUpdated
            {
                get { return GetField("LastUpdated"); }
            }

            #endregion
        }

        /// <summary>
        /// Holds the deserialized Parameters column. It is filled on first read and serialized back
        /// by Create and Update, so edits to the bag are saved only when one of those methods runs.
        /// </summary>
        private BXParamsBag<object> parameters;

        public override string ModuleId
        {
            get { return "Main"; }
        }

        public override string EntityId
        {
            get { return "SchedulerAgent"; }
        }

        public int Id
        {
            get { return this.GetValue<int>("Id"); }
        }

        public string Name
        {
            get { return this.GetValue<string>("Name"); }
            set { this.SetValue("Name", value); }
        }

        public string ClassName
        {
            get { return this.GetValue<string>("ClassName"); }
            set { this.SetValue("ClassName", value); }
        }

        public string Assembly
        {
            get { return this.GetValue<string>("Assembly"); }
            set { this.SetValue("Assembly", value); }
        }

        public BXParamsBag<object> Parameters
        {
            get
            {
                if (parameters == null)
                {
                    // If the stored text does not deserialize into a parameters bag, the raw
                    // string is passed to the bag's constructor instead, so a value in another
                    // format still yields a bag.
                    BXParamsBag<object> bag = BXSerializer.Deserialize(this.GetValue<string>("Parameters")) as BXParamsBag<object>;
                    parameters = bag ?? new BXParamsBag<object>(this.GetValue<string>("Parameters"));
                }
                return parameters;
            }
        }

        public DateTime StartTime
        {
            get { return this.GetValue<DateTime>("StartTime"); }
            set { this.SetValue("StartTime", value); }
        }

        public bool Periodic
        {
            get { return this.GetValue<bool>("Periodic"); }
            set { this.SetValue("Periodic", value); }
        }

        public TimeSpan Period
        {
            // The column holds seconds. The setter truncates, so 90.7 seconds is stored as 90 and
            // read back as 1 minute 30 seconds.
            get { return TimeSpan.FromSeconds(this.GetValue<int>("Period")); }
            set { this.SetValue("Period", (int)value.TotalSeconds); }
        }

        public bool Active
        {
            get { return this.GetValue<bool>("Active"); }
            set { this.SetValue("Active", value); }
        }

        public DateTime LastUpdated
        {
            get { return this.GetValue<DateTime>("LastUpdated"); }
        }

        /// <summary>
        /// An agent created without a name gets a generated unique one from GenerateGuidName.
        /// </summary>
        public BXSchedulerAgent()
        {
            this.SetValue("Name", GenerateGuidName());
        }

        public BXSchedulerAgent(string name)
        {
            if(name == null)
                throw new ArgumentNullException("name");

            this.SetValue("Name", name);
        }

        public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
        {
            // LastUpdated is reset to the local current time on every write; the entity has no
            // public setter for it.
            this.SetValue("LastUpdated", DateTime.Now);
            // Reading Parameters deserializes the column first if it is not yet loaded, so an
            // untouched bag is also written back in serialized form.
            this.SetValue("Parameters", BXSerializer.Serialize(Parameters));

            base.Update(conn, trans);
            // BXScheduler.Check runs only after the base write returns without throwing.
            BXScheduler.Check();
        }

        public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
        {
            this.SetValue("LastUpdated", DateTime.Now);
            this.SetValue("Parameters", BXSerializer.Serialize(Parameters));

            base.Create(conn, trans);
            BXScheduler.Check();
        }

        public static BXSchedulerAgent GetByName(string name)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            BXFilter filter = new BXFilter(new BXFilterItem(Fields.Name, BXSqlFilterOperators.Equal, name));

            // If several rows share the name, the first one in the returned list is used; no match
            // gives null.
            BXSchedulerAgentCollection agents = BXSchedulerAgent.GetList(filter, null);
            if (agents.Count > 0)
                return agents[0];

            return null;
        }

        /// <summary>
        /// Tries the assembly-qualified activator first, then falls back to reflection lookup when
        /// that fails; any other failure, including the handler's own exception, is wrapped.
        /// </summary>
        public bool Execute()
        {
            // This check sits before the try block, so its exception reaches the caller unwrapped.
            if (string.IsNullOrEmpty(ClassName))
                throw new ArgumentNullException("ClassName");

            try
            {
                IBXAgentExecutor executor = null;
                if (!string.IsNullOrEmpty(Assembly))
                {
                    try
                    {
                        // CreateInstance by assembly and type name returns a handle whose Unwrap
                        // gives the object. A failed load or a type that is not an executor leaves
                        // executor null, so the reflector fallback below is tried.
                        executor = Activator.CreateInstance(Assembly, ClassName).Unwrap() as IBXAgentExecutor;
                    }
                    catch
                    {
                        executor = null;
                    }
                }

                if (executor == null)
                    executor = BXReflector.CreateObject<IBXAgentExecutor>(ClassName, Assembly);

                if (executor != null)
                    return executor.Execute(this, Parameters);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("Agent {0} @ {1} executing error. See InnerException.", ClassName, Assembly), ex);
            }

            // Control reaches this line only when neither route produced an executor, and that
            // case is reported as not found rather than wrapped.
            throw new InvalidOperationException(string.Format("Agent {0} @ {1} not found", ClassName, Assembly));
        }

        public void SetClassNameAndAssembly(Type type)
        {
            // A null type also fails this check, because IsAssignableFrom returns false for null,
            // so it is rejected with ArgumentOutOfRangeException.
            if (!typeof(IBXAgentExecutor).IsAssignableFrom(type))
                throw new ArgumentOutOfRangeException("type");

            ClassName = type.FullName;

            string assemblyName;
            try
            {
                assemblyName = type.Assembly.GetName().Name;
            }
            catch
            {
                // If reading the short assembly name throws, the full display name is stored
                // instead.
                assemblyName = type.Assembly.FullName;
            }

            // Only the text before the first dot is compared. A name like App_Code.x1y2 has the
            // prefix App_Code and is stored as __Code, while Nordenex.Modules keeps its full name.
            string prefix = assemblyName;
            int dotIndex = prefix.IndexOf('.');
            if (dotIndex != -1)
                prefix = prefix.Remove(dotIndex);

            if (prefix == "App_Code")
                assemblyName = "__Code";

            Assembly = assemblyName;
        }

        public static string GenerateGuidName()
        {
            // Produces guid_ followed by the GUID in lower case with hyphens turned to
            // underscores, for example guid_3f2504e0_4f89_11d3_9a0c_0305e82c3301, which is always
            // 41 characters.
            return "guid_" + Guid.NewGuid().ToString().ToLower().Replace("-", "_");
        }
    }
}
