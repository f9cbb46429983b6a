using System;
using LORVOLIA.Core.Radio.Sync;
using LORVOLIA.Contracts;
using LORVOLIA.Contracts.Radio;

namespace LORVOLIA.Core.Radio;

public partial class RadioHandler : IRadioHandler, IAsyncDisposable, IPushHost, IPollHost
{
}
