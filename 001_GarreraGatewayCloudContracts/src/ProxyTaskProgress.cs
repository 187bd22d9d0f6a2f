/*
 * Abstract progress record for a background task, holding a status, collected exceptions, a
 * percentage and a type name fixed at construction. Each subclass must supply its own ToString.
 */
using System;
using System.Threading.Tasks;

namespace Garrera.Gateway.CloudContracts
{
    public abstract class ProxyTaskProgress
    {
        public ProxyTaskProgress(string taskTypeName)
        {
            _taskTypeName = taskTypeName;
        }

        public TaskStatus TaskStatus { get; set; }

        public AggregateException Exceptions { get; set; }

        public virtual int PercentageFinished { get; set; }

        private readonly string _taskTypeName;
        public string TaskTypeName { get { return _taskTypeName; } }

        public abstract override string ToString();
    }
}
