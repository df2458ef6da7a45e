/*
 * Moves a load from a heap into a supply at the same provider. StartRequested takes the load off
 * the heap and registers it with the supply, CompletedRequest adds it to the supply, and Canceled
 * or Dispose put it back on the heap, with hasSupplies keeping each step to once.
 */
namespace PC.Logistics
{
    using Buildings;
	using Citizens;
	using Logistics;
	using UnityEngine;
	using IXRANEX;
	using Zenject;

	public class PCLogisticRequestResourceMergedHeapToSupply : PCLogisticRequestResource
    {
        [SerializeField]
        private PCResourceHeap Heap;
        [SerializeField]
        private PCResourceSupply Supply;

        [SerializeField]
        private bool hasSupplies;

        public override ILogisticPoint Provider => this.Supply.Provider;

        public void Initialize(PCResource resource, int heapAmount, ELogisticRequestDirection fromProvider, PCResourceHeap heap, PCResourceSupply supply, ERequestConstrain? constarains = null)
        {
			this.Initialize(resource, heapAmount, fromProvider, constarains);

			this.Heap = heap;
			this.Supply = supply;
		}

		protected override void StartRequested()
		{
			int max = this.Heap.HeapAmount;
			int availableCapacity = this.Resource.GetResourceRequestCapacity(this.Executor.Citizen);

			if (max > availableCapacity)
			{
				max = availableCapacity;
			}

			// Amounts already being carried into the supply count against its room. Example: heap
			// 12, capacity 10, supply 20 holding 8 with 5 executing leaves 7.
			if (max > this.Supply.SupplyCapacity - this.Supply.SupplyAmount - this.Supply.CalculateExecutingAmount())
			{
				max = this.Supply.SupplyCapacity - this.Supply.SupplyAmount - this.Supply.CalculateExecutingAmount();
			}

			if (this.hasSupplies is false)
			{
				this.hasSupplies = true;

				this.SetExecutingAmount(max);

				// A zero load cancels without touching the heap, though hasSupplies is already
				// true at that point.
				if (max == 0)
				{
					this.Cancel();
					return;
				}

				this.Heap.TakeResource(max, true, this.RequestsConstrains);

				this.Supply.AddExecutingRequest(this);

				this.Supply.TryToGenerateRequest(this.RequestsConstrains);
			}
		}

		protected override void CompletedRequest()
		{
            base.CompletedRequest();

            if (this.hasSupplies)
            {
                this.hasSupplies = false;

                this.Supply.AddResource(this.ExecutingAmount, true);
            }
		}

		/// <summary>
		/// Returns the load to the heap without calling base.Canceled.
		/// </summary>
		protected override void Canceled()
        {
            if (this.hasSupplies)
            {
                this.hasSupplies = false;
                this.Heap.AddResource(this.ExecutingAmount, true);
            }
        }

		public override void Dispose()
		{
			if (this.hasSupplies)
			{
				this.hasSupplies = false;
				this.Heap.AddResource(this.ExecutingAmount, true);
			}

			base.Dispose();
		}
    }
}
