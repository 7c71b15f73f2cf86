using System;
using Xunit;

namespace ValsaLin.Tests
{
    public class StoreTests
    {
        [Fact]
        public void Smoke() { Assert.Equal("Moi", Speaker.UserLabel); Assert.Contains("Mono", Type.GetType("Mono.Runtime") != null ? "Mono" : "CLR"); }
    }
}
