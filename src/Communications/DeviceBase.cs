/*
 * Provides an abstract base for a device that talks over a Connection, tracking its error state
 * and timeouts and running a blocking send-and-wait exchange. Subclasses supply Connect,
 * Disconnect, a byte-by-byte PacketParser that fills PacketPool, and ReceivedMessageHandler;
 * ReceivedPacketHandler drives incoming bytes through those two. SendMessage records
 * LastSentMessage under CommLock, writes the bytes, then waits on ResponseWaitEvent for a reply
 * signal. Every wait goes through WaitForEvent, so SetCancelMode ends them all at once. Dispose
 * releases the wait events, and the connection too but only when this device owns it.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Connectivity;
using Utilities;

namespace Communications
{
	// =====================================================================================================================
	// types
	// =====================================================================================================================

	public abstract class DeviceBase: IDisposable
	{
		#region Constructors

		public DeviceBase( DeviceType type )
		{
			this.type = type;
			this.Alias = String.Empty;
			this.ModelName = String.Empty;
			// With a tolerance of 5, IsTimeoutError becomes true at the sixth timeout counted
			// since the last received reply.
			this.TimeoutErrorTolerance = 5;
		}

		#endregion

		#region Destructor

		/// <summary>
		/// Passing false leaves the managed wait handles and the connection untouched and only
		/// marks the object disposed.
		/// </summary>
		~DeviceBase()
		{
			this.Dispose( false );
		}

		#endregion

		#region Properties

		public DeviceType? Type
		{
			get { return type; }
		}

		public String Alias { get; set; }

		public int? ModelId { get; protected set; }

		public String ModelName { get; protected set; }

		public bool IsConnected { get; protected set; }

		public Connection Connection
		{
			get { return connection; }
			protected set { connection = value; }
		}

		public bool IsCancelMode
		{
			get { return isCancelMode; }
		}

		public DeviceErrorCode ErrorCode { get; private set; }

		public String ErrorMessage
		{
			get
			{
				// After ResetError the specific message is an empty string, not null, so the text
				// is the code's description followed by a newline.
				String errorMessage = EnumHelper.GetDescription( ErrorCode );
				if ( SpecificErrorMessage != null )
				{
					StringBuilder builder = new StringBuilder( 128 );
					builder.Append( errorMessage );
					builder.Append( Environment.NewLine );
					builder.Append( SpecificErrorMessage );
					errorMessage = builder.ToString();
				}

				return errorMessage;
			}
		}

		protected String SpecificErrorMessage { get; private set; }

		public int MinTimeIntervalBetweenMessages { get; set; }

		public int TimeoutErrorCount { get; protected set; }

		public int TimeoutErrorTolerance { get; set; }

		public bool IsTimeoutError
		{
			get { return TimeoutErrorCount > TimeoutErrorTolerance; }
		}

		public bool CanCommunicate
		{
			get { return Connection.IsConnected && !IsTimeoutError; }
		}

		protected Object CommLock
		{
			get { return commLock; }
		}

		protected AutoResetEvent WaitEvent
		{
			get { return waitEvent; }
			private set { waitEvent = value; }
		}

		protected ManualResetEvent ResponseWaitEvent
		{
			get { return responseWaitEvent; }
			private set { responseWaitEvent = value; }
		}

		protected AutoResetEvent SendWaitEvent
		{
			get { return sendWaitEvent; }
			private set { sendWaitEvent = value; }
		}

		protected Packet LastSentMessage { get; set; }
		protected PacketPool PacketPool { get; set; }

		#endregion

		#region Methods

		public void Dispose()
		{
			this.Dispose( true );
			GC.SuppressFinalize( this );
		}

		public void SetError( DeviceErrorCode errorCode, String specificErrorMessage )
		{
			this.ErrorCode = errorCode;
			this.SpecificErrorMessage = specificErrorMessage;
		}

		public void ResetError()
		{
			this.ErrorCode = DeviceErrorCode.Success;
			this.SpecificErrorMessage = String.Empty;
		}

		/// <summary>
		/// WaitAny reports the lowest signaled index, so if the handle and the cancel event are
		/// both set the result is Signaled; any other return value is its timeout code and maps to
		/// Timeout.
		/// </summary>
		public virtual WaitResult WaitForEvent( EventWaitHandle handle, int millisecondsTimeout )
		{
			WaitHandle[] waitHandles = new WaitHandle[] { handle, cancelWaitEvent };
			int index = WaitHandle.WaitAny( waitHandles, millisecondsTimeout );
			if ( index == 0 )
			{
				return WaitResult.Signaled;
			}
			else if ( index == 1 )
			{
				return WaitResult.Canceled;
			}
			else
			{
				return WaitResult.Timeout;
			}
		}

		/// <summary>
		/// The cancel event is manual-reset, so while cancel mode is on every WaitForEvent call
		/// returns Canceled at once until the mode is turned off again.
		/// </summary>
		protected void SetCancelMode( bool isCancelMode )
		{
			if ( this.IsCancelMode == isCancelMode )
				return;

			this.isCancelMode = isCancelMode;
			if ( isCancelMode == true )
			{
				cancelWaitEvent.Set();
			}
			else
			{
				cancelWaitEvent.Reset();
			}
		}

		/// <summary>
		/// A connection owned by another object is only dereferenced, not disposed; the disposed
		/// flag makes repeated calls do nothing.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( disposed == false )
			{
				if ( disposing )
				{
					if ( Connection != null )
					{
						if ( Connection.Owner == this )
						{
							Connection.Dispose();
						}
						Connection = null;
					}

					if ( WaitEvent != null )
					{
						WaitEvent.Dispose();
						WaitEvent = null;
					}

					if ( ResponseWaitEvent != null )
					{
						ResponseWaitEvent.Dispose();
						ResponseWaitEvent = null;
					}

					if ( SendWaitEvent != null )
					{
						SendWaitEvent.Dispose();
						SendWaitEvent = null;
					}

					if ( cancelWaitEvent != null )
					{
						cancelWaitEvent.Dispose();
						cancelWaitEvent = null;
					}
				}

				disposed = true;
			}
		}

		/// <summary>
		/// data를 수신완료 했는지 판단한다. 수신완료하면 PacketPool에 패킷이 채워진다.
		/// 완료했으면 true, 그렇지 않으면 false를 리턴한다.
		/// </summary>
		protected abstract bool PacketParser( byte data );

		/// <summary>
		/// 수신된 패킷을 처리한다. 패킷에 대한 응답을 보내거나 각종 이벤트를 처리한다.
		/// </summary>
		protected abstract bool ReceivedMessageHandler( Packet message );

		public abstract bool Connect();

		public abstract void Disconnect();

		/// <summary>
		/// Makes retryCount + 1 attempts at most: with retryCount 2, numberOfTry is 0, 1 and 2 on
		/// the attempts, and after a third timeout it ends at 3, which exceeds retryCount and marks
		/// CommunicationFailure.
		/// </summary>
		protected virtual bool SendMessage( Packet message, int offset, int count, bool isReplyExpected, int millisecondsTimeout = 100, int retryCount = 0 )
		{
			lock ( CommLock )
			{
				if ( Connection.IsConnected == false )
				{
					// 연결 상태를 확인한다.
					this.SetError( DeviceErrorCode.CommunicationFailure, null );
					return false;
				}

				// Clearing the error here makes the final return value reflect only this send.
				ResetError();

				// 빠른 응답을 위해 메시지를 보내기 전에 먼저 응답받을 메시지를 셋팅한다.
				LastSentMessage = isReplyExpected ? message : null;
			}

			int numberOfTry = 0;
			do
			{
				// ResponseWaitEvent is manual-reset, so a signal left over from an earlier reply
				// would otherwise end this wait at once. It is reset before the write, because a
				// reply can arrive before Write returns.
				ResponseWaitEvent.Reset();

				if ( Connection.Write( message.Buffer, offset, count ) == false )
				{
					lock ( CommLock )
					{
						this.SetError( DeviceErrorCode.CommunicationFailure, null );
					}
					break;
				}

				if ( isReplyExpected == false )
				{
					// With no reply expected, the minimum interval is spent waiting on
					// SendWaitEvent, which cuts the pause short only on cancel or if that event is
					// set.
					if ( MinTimeIntervalBetweenMessages != 0 )
						WaitForEvent( SendWaitEvent, MinTimeIntervalBetweenMessages );
					break; // 리턴메시지를 받을 필요가 없을 때는 시간 지연만 시킨다.
				}

				DateTime sentTime = DateTime.Now;

				// 응답을 기다린다.
				WaitResult result = WaitForEvent( ResponseWaitEvent, millisecondsTimeout );
				if ( result == WaitResult.Canceled )
				{
					break;
				}
				else if ( result == WaitResult.Signaled )
				{
					TimeoutErrorCount = 0;

					// 응답을 받았다면 다음 메시지를 보내기 전에 일정 시간동안 지연한다.
					var delay = DateTime.Now - sentTime;
					// Only the remaining part of the interval is waited: with a 50 ms minimum and
					// a reply after 20 ms, the wait is 30 ms.
					if ( (int) delay.TotalMilliseconds < MinTimeIntervalBetweenMessages )
					{
						WaitForEvent( SendWaitEvent, MinTimeIntervalBetweenMessages - (int) delay.TotalMilliseconds );
					}
					break; // 응답을 받았으면 체크 종료
				}
				else // Timeout
				{
					// Each timed-out attempt counts separately, so one call with retries can raise
					// the count by up to retryCount + 1.
					this.TimeoutErrorCount++;
					if ( MinTimeIntervalBetweenMessages != 0 )
					{
						// 시간초과가 발생하였다. 다음 메시지를 보내기 전에 일정 시간동안 지연한다.
						var delay = DateTime.Now - sentTime;
						if ( (int) delay.TotalMilliseconds < MinTimeIntervalBetweenMessages )
						{
							WaitForEvent( SendWaitEvent, MinTimeIntervalBetweenMessages - (int) delay.TotalMilliseconds );
						}
					}
				}
			}
			while ( numberOfTry++ < retryCount );

			// Cancel mode takes priority over the retry outcome when choosing the final error.
			lock ( CommLock )
			{
				if ( IsCancelMode )
				{
					this.SetError( DeviceErrorCode.Canceled, null );
				}
				else if ( numberOfTry > retryCount )
				{
					// 지정된 횟수만큼 재시도 했지만 전송 실패하였으면 통신 실패로 에러 처리한다.
					this.SetError( DeviceErrorCode.CommunicationFailure, null );
				}

				// Cleared so that LastSentMessage refers to no message once this call has
				// returned.
				LastSentMessage = null;
				return this.ErrorCode == DeviceErrorCode.Success;
			}
		}

		protected virtual bool SendMessage( Packet message, bool isReplyExpected, int millisecondsTimeout = 100, int retryCount = 0 )
		{
			// Sends the message from the start of its buffer for DataLength bytes.
			return SendMessage( message, 0, message.DataLength, isReplyExpected, millisecondsTimeout, retryCount );
		}

		/// <summary>
		/// Bytes are parsed one at a time: a false result empties PacketPool, while a true result
		/// with a valid pool hands the pool to ReceivedMessageHandler and then empties it; a true
		/// result with an invalid pool leaves it unchanged.
		/// </summary>
		protected virtual void ReceivedPacketHandler( Object sender, byte[] buffer, int count )
		{
			for ( int i = 0; i < count; i++ )
			{
				if ( PacketParser( buffer[ i ] ) == false )
				{
					this.PacketPool.Empty();
				}
				else if ( this.PacketPool.IsValid )
				{
					ReceivedMessageHandler( this.PacketPool );
					this.PacketPool.Empty();
				}
			}
		}

		#endregion

		#region Private fields

		readonly DeviceType? type;
		/// <summary>
		/// Guards the error state and LastSentMessage during SendMessage.
		/// </summary>
		private Object commLock = new Object();
		private bool disposed;

		private AutoResetEvent waitEvent = new AutoResetEvent( false );
		/// <summary>
		/// Manual-reset, so a signal stays set until SendMessage resets it before its next write.
		/// </summary>
		private ManualResetEvent responseWaitEvent = new ManualResetEvent( false );
		private AutoResetEvent sendWaitEvent = new AutoResetEvent( false );
		/// <summary>
		/// Shared by every WaitForEvent call as the second handle, so setting it interrupts all
		/// pending waits.
		/// </summary>
		private ManualResetEvent cancelWaitEvent = new ManualResetEvent( false );
		private bool isCancelMode = false;
		private Connection connection;

		#endregion

	}
}
