/*
 * Contracts for converting a request, deleting by handle, and validating a host.
 */
using System;
namespace SelleTra {
  public interface IAdvanceSteelBridge {
    string Convert(AdvanceConversionRequest request);
    void DeleteCreated(string representationHandle);
  }
  public interface IAdvanceSteelHost {
    void ValidateHost();
  }
}
