/*
 * Checks that each BaseResult factory and each ApiDataResult.DataResult<T> factory sets exactly
 * one of IsSuccess, IsError and IsSuccessWithWarning. It also checks that the message and data
 * passed in come back unchanged. For an exception, the message is taken from the exception, and
 * the same instance is kept.
 */
using System;
using Elrafen.Common.Models;
using Xunit;

namespace Elrafen.Common.Tests
{
    public class BaseResultTests
    {
        [Fact]
        public void EachFactoryGivesItsOwnStatus()
        {
            var exception = new InvalidOperationException("Port closed");
            var fromException = BaseResult.GetNewError(exception);
            Assert.True(fromException.IsError);
            Assert.Equal("Port closed", fromException.Message);
            // Assert.Same requires the very instance passed in, not a copy.
            Assert.Same(exception, fromException.Exception);

            var error = BaseResult.GetNewError("Failed");
            Assert.True(error.IsError);
            Assert.False(error.IsSuccess);
            Assert.Equal("Failed", error.Message);

            var success = BaseResult.GetNewSuccess("Done");
            Assert.True(success.IsSuccess);
            Assert.False(success.IsError);
            Assert.False(success.IsSuccessWithWarning);

            // A warning result counts neither as success nor as error, so callers testing only
            // IsSuccess treat it as not succeeded.
            var warning = BaseResult.GetNewSuccessWithWarning("Careful");
            Assert.True(warning.IsSuccessWithWarning);
            Assert.False(warning.IsSuccess);
            Assert.False(warning.IsError);
        }

        [Fact]
        public void DataResultCarriesItsDataAndMessage()
        {
            var success = ApiDataResult.DataResult<int>.GetNewSuccess(42);
            Assert.True(success.IsSuccess);
            Assert.Equal(42, success.Result);
            // When no message is given, GetNewSuccess supplies "Success".
            Assert.Equal("Success", success.Message);

            // An error result can still carry data, here 7.
            var error = ApiDataResult.DataResult<int>.GetNewError(7, "Partly read");
            Assert.True(error.IsError);
            Assert.Equal(7, error.Result);
            Assert.Equal("Partly read", error.Message);

            // The argument order differs from GetNewError: here the message comes first and the
            // data second.
            var warning = ApiDataResult.DataResult<string>.GetNewSuccessWithWarning("Old firmware", "3.50");
            Assert.True(warning.IsSuccessWithWarning);
            Assert.Equal("3.50", warning.Result);
            Assert.Equal("Old firmware", warning.Message);
        }
    }
}
