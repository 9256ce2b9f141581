/*
 * Bundles the result of running a pipeline: its output objects, error records, an optional failure
 * exception, the final PipelineState and a status flag. All fields are readonly and exposed
 * through get-only properties, so a value cannot change after construction. The constructor puts
 * empty collections in place of null output or errors, so callers can enumerate both without a
 * null check; the failure is stored exactly as passed and may be null.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace garbedor
{
    public struct PipelineExecutionResult
    {
        readonly Collection<object> _errors;
        readonly Exception _failure;
        readonly Collection<PSObject> _output;
        readonly PipelineState _state;
        readonly bool _executionStatus;

        public PipelineExecutionResult(Collection<PSObject> output, Collection<object> errors, Exception failure, PipelineState state, bool status)
        {
            _failure = failure;
            // Only the constructor does this substitution; a default(PipelineExecutionResult)
            // skips it and leaves Output and Errors null.
            _errors = errors ?? new Collection<object>();
            _output = output ?? new Collection<PSObject>();
            _state = state;
            _executionStatus = status;
        }

        public Collection<PSObject> Output
        {
            get { return _output; }
        }

        public Collection<object> Errors
        {
            get { return _errors; }
        }

        public Exception Failure
        {
            get { return _failure; }
        }

        public PipelineState State
        {
            get { return _state; }
        }

        public bool ExecutionStatus
        {
            get { return _executionStatus; }
        }
    }
}
