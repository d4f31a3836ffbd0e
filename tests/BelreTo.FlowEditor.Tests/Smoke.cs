using Xunit;
[assembly: CollectionBehavior(DisableTestParallelization = true)]
public class Smoke { [Fact] public void Runs() { Assert.NotNull(BelreTo.FlowEditor.ProductManager.Instance); } }
