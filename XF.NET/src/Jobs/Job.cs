/*
 * Serializable base for queued jobs: a job holds an input, an output, a priority and a
 * description, and Dispatch validates it then sends it, binary-serialized, to the queue named by
 * Settings.GetNormalQueueName with the description as the message label. Subclasses supply
 * Execute. The logger field is not serialized, so a deserialized job must be given a Logger before
 * the Logger property is read.
 */
using System;
using System.Messaging;
using System.Security;
using System.Security.Principal;
using Galvavio.Core;
using XFComLib;

namespace Galvavio.XF.Jobs
{
    /// <summary>
    /// Base class for all jobs
    /// </summary>
    [Serializable]
    public abstract class Job : IJob
    {
        private IJobInput input = null;
        private IJobOutput output = null;
        private JobPriority priority = JobPriority.Normal;
        private String description = null;
        [NonSerialized]
        private Logger logger = null;
 
        public abstract void Execute();

		public Job()
		{
			// Default description is the runtime type name, " - ", then the construction time.
			this.description = this.GetType().ToString() + " - " + System.DateTime.Now;
		}

        /// <summary>
        /// Get the Logger object
        /// </summary>
		public Logger Logger
		{
			get
			{
				if (logger == null)
					throw new InvalidOperationException(
						"Can't use the logger object before serialization");
				return logger;
			}
			set { logger = value; }
		}

        /// <summary>
        /// Job description
        /// </summary>
        public String Description
        {
            get{ return description; }
            set{ description = value; }
        }

        /// <summary>
        /// Job priority
        /// </summary>
        public JobPriority Priority
        {
            get{ return priority; }
            set{ priority = value; }
        }

		/// <summary>
		/// Input for the job
		/// </summary>
		public IJobInput Input
		{
			get { return input;  }
			set { input = value; }
		}

		/// <summary>
		/// Output for the job
		/// </summary>
		public IJobOutput Output
		{
			get { return output;  }
			set { output = value; }
		}


        public virtual void Validate()
        {
			// Null checks come first so the delegated Validate calls below cannot hit a null
			// reference.
			if (Input == null)
				throw new Exception("Input must be specified");
			if (Output == null)
				throw new Exception("Output must be specified");
			Input.Validate();
			Output.Validate();
        }	

		public void Dispatch()
		{
			this.Validate();
			using (MessageQueue mq = new MessageQueue(Settings.GetNormalQueueName()))
			using (Message message = new Message(this, new BinaryMessageFormatter())) {
				message.Label = this.Description;
				mq.Send(message);
			}
		}
    }
}
