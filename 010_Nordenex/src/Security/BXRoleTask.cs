/*
 * Holds one role task: its id, its name, an optional display title, a comment, and counts of
 * subtasks and operations. Changes are passed to BXRoleTaskManager by task name. After most
 * changes UpdateSelf reloads every field from storage by id, so the object shows what was actually
 * stored. GetSubTasks and GetOperations query the children of this task by id, sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Security.Permissions;
using System.Web;
using System.Web.Hosting;

using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Security
{
	[Serializable]
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	[AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXRoleTask
	{
		#region Constructors

		public BXRoleTask()
		{
		}

		/// <summary>
		/// The id and the counts are read-only, so these constructors or UpdateSelf are the only
		/// places that set them.
		/// </summary>
		public BXRoleTask(int taskId, string taskName, string comment)
			: this()
		{			
			_comment = comment;
			_taskId = taskId;
			_taskName = taskName;
		}

		public BXRoleTask(int taskId, string taskName, string taskTitle, string comment)
            : this(taskId, taskName, comment)
        {
            _taskTitle = taskTitle;
        }

        public BXRoleTask(int taskId, string taskName, string comment, int tasksCount, int operationsCount)
			: this(taskId, taskName, comment)
		{			
			_tasksCount = tasksCount;
            _operationsCount = operationsCount;
		}

        public BXRoleTask(int taskId, string taskName, string taskTitle, string comment, int tasksCount, int operationsCount)
            : this(taskId, taskName, comment, tasksCount, operationsCount)
        {
            _taskTitle = taskTitle;
        }

		#endregion //constructors
		#region Properties

		private int _taskId;
		public int TaskId
		{
			get { return _taskId; }				
		}

		private string _taskName;
		public string TaskName
		{
			get { return _taskName; }
			set { _taskName = value; }
		}

		private string _taskTitle;
		public string TaskTitle
		{
			get { return _taskTitle; }
			set { _taskTitle = value; }
		}
		
		/// <summary>
		/// Falls back to TaskName when no title is set or the title is empty. For example, a title
		/// of "" with the name "ManageUsers" gives "ManageUsers".
		/// </summary>
		public string Title
		{
			get
			{
				if (!String.IsNullOrEmpty(_taskTitle))
					return _taskTitle;
				else
					return _taskName;
			}
		}

		private string _comment;
		public string Comment
		{
			get { return _comment; }
			set { _comment = value; }
		}

		private int _tasksCount;
		public int TasksCount
		{
			get { return _tasksCount; }				
		}

		private int _operationsCount;
		public int OperationsCount
		{
			get { return _operationsCount; }				
		}
				
		#endregion //Properties

		/// <summary>
		/// BXParamUtility checks the names array first, and then the manager links this task with
		/// the named tasks. The fields are then reloaded so TasksCount reflects the new links.
		/// </summary>
		public void AddToTasks(string[] taskNames)
		{
			BXParamUtility.CheckArrayParameter(ref taskNames, true, true, true, 128, "taskNames");
			BXRoleTaskManager.AddTasksToTask(this.TaskName, taskNames);
			this.UpdateSelf();
		}

		/// <summary>
		/// If no task with this id is found, every field keeps its current value.
		/// </summary>
		private void UpdateSelf()
		{
			BXRoleTask tmp = BXRoleTaskManager.GetById(this.TaskId);
			if (tmp != null)
			{
				_taskId = tmp.TaskId;
				_taskName = tmp.TaskName;
				_taskTitle = tmp.TaskTitle;
				_comment = tmp.Comment;
				_tasksCount = tmp.TasksCount;
				_operationsCount = tmp.OperationsCount;
			}
		}//UpdateSelf()

		public void AddToOperations(string[] operationNames)
		{
			BXParamUtility.CheckArrayParameter(ref operationNames, true, true, true, 128, "operationNames");
			BXRoleTaskManager.AddTasksToOperations(new string[]{this.TaskName}, operationNames);
			this.UpdateSelf();
		}//AddToOperations()

		/// <summary>
		/// Reloads after the write, so fields normalized by storage replace the local values.
		/// </summary>
		public void Update()
		{
			BXRoleTaskManager.Update(this);
			this.UpdateSelf();
		}

		/// <summary>
		/// No reload follows here, so TasksCount keeps its old value until Update or another
		/// reload.
		/// </summary>
		public void RemoveFromTasks()
		{
			BXRoleTaskManager.RemoveTaskFromTasks(this.TaskName);
		}

		public void RemoveFromOperations()
		{
			BXRoleTaskManager.RemoveTaskFromOperations(this.TaskName);
		}
		
		/// <summary>
		/// Filters on Parent.ID equal to this id and sorts by TaskName ascending.
		/// </summary>
		public BXRoleTaskCollection GetSubTasks()
		{
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("Parent.ID", this.TaskId, BXSqlFilterOperators.Equal));
			return BXRoleTaskManager.GetList(filter, new BXOrderBy_old("TaskName", "Asc"));
		}

		/// <summary>
		/// Filters on Task.ID equal to this id and sorts by OperationName ascending.
		/// </summary>
		public BXRoleOperationCollection GetOperations()
		{
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("Task.ID", this.TaskId, BXSqlFilterOperators.Equal));
			return BXRoleOperationManager.GetList(filter, new BXOrderBy_old("OperationName", "Asc"));
		}
	}

	public class BXRoleTaskCollection : List<BXRoleTask>
	{
		/// <summary>
		/// Returns the task names in list order.
		/// </summary>
		public string[] ToStringArray()
		{
			List<string> res = new List<string>();
			foreach (BXRoleTask el in this)
			{
				res.Add(el.TaskName);
			}
			return res.ToArray();
		}
	}
}
