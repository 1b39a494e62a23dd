/*
 * Runs a sender function on queued message wrappers through a bounded ActionBlock with up to 16
 * concurrent calls and no ordering. Post keeps the caller spinning until the current block accepts
 * the message. It swaps in a new block when the old one has faulted, and after a million
 * consecutive refusals it drains the block and starts a fresh one. Wait completes the current
 * block and blocks until its queued messages are processed.
 */
using Aldator.Streaming.DigitalTwin.Core;
using System;
using System.Threading.Tasks.Dataflow;
using System.Threading.Tasks;

namespace AldaTor.Streaming.DigitalTwin.Mock
{
    internal class ActionBlockWorker
    {
        private const int NumberOfRetriesThresholdForErrorReporting = 1000000;
        private ActionBlock<MockMessageWrapper> _workerBlock;
        private ExecutionDataflowBlockOptions _executionOptions;
        private Func<MockMessageWrapper, SendingResult> _senderFunc;
        private int _numberRetries = 0;

        public ActionBlockWorker(Func<MockMessageWrapper, SendingResult> sender)
        {
            _senderFunc = sender;
            _executionOptions = new ExecutionDataflowBlockOptions();
            _executionOptions.MaxDegreeOfParallelism = 16;
            _executionOptions.EnsureOrdered = false;
            // Once 10000 messages are waiting, Post on the block returns false, which is what
            // drives the retry loop in Post.
            _executionOptions.BoundedCapacity = 10000;
            _workerBlock = NewWorkerBlock();
        }

        public void Post(MockMessageWrapper data)
        {
            while (!_workerBlock.Post(data))
            {
                // A sender that threw faults the block: a new block takes later messages, and
                // the error is passed on to this caller.
                if (_workerBlock.Completion.IsFaulted)
                {
                    var faultedBlock = _workerBlock;
                    _workerBlock = NewWorkerBlock();
                    faultedBlock.Completion.Wait();
                }

                _numberRetries++;

                if (_numberRetries > NumberOfRetriesThresholdForErrorReporting)
                {
                    // Complete and Wait let the queued messages finish before the block is
                    // replaced.
                    _workerBlock.Complete();
                    _workerBlock.Completion.Wait();
                    _workerBlock = NewWorkerBlock();
                    _numberRetries = 0;
                }
            }

            _numberRetries = 0;
        }

        private ActionBlock<MockMessageWrapper> NewWorkerBlock()
        {
            // The returned SendingResult is dropped, so only an exception from the sender faults
            // the block.
            return new ActionBlock<MockMessageWrapper>(data => { _senderFunc(data); }, _executionOptions);
        }

        public void Wait()
        {
            _workerBlock.Complete();
            _workerBlock.Completion.Wait();
        }
    }
}
