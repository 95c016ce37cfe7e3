using System;

namespace MELVINIX.Common.Helpers;

public static class RetryHelper
{
  public static int CalculateExponentialBackoff(int attempt, int baseDelayMs, int maxDelayMs)
  {
    double exponentialDelay = baseDelayMs * Math.Pow(2, attempt - 1);
    int randomJitter = Random.Shared.Next(0, 1000);
    return (int) Math.Min(exponentialDelay + randomJitter, maxDelayMs);
  }
}
