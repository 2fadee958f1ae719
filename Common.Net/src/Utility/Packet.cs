/*
 * Splits a byte stream into packets and keeps partial data buffered between Parse calls. Parse
 * appends input in chunks of at most maxPacketSize, and ExtractPackets scans from _offset after
 * each chunk. A packet starts at the start flag, or at the current position when there is none. It
 * ends at the first end flag, at the next start flag, or at the longest valid length that is
 * already buffered and whose last bytes match the end flag. Bytes before a start are discarded and
 * incomplete tails are kept. Unread data is _buffer[_offset.._length]; the public members that
 * touch it lock _sync.
 */
using System.Runtime.CompilerServices;

namespace Common.Net.Utility
{
	/// <summary>
	/// 粘包处理模块 - 基于缓冲区粘包和半包处理
	/// </summary>
	public sealed class Packet
	{
		/// <summary>
		/// Empty when no start flag is used; a non-empty flag is copied with ToArray.
		/// </summary>
		private readonly ReadOnlyMemory<byte> _startFlag;
		private readonly ReadOnlyMemory<byte> _endFlag;
		/// <summary>
		/// Distinct and sorted descending, so the longest candidate is tried first.
		/// </summary>
		private readonly int[] _validLengths;
		private readonly int _initialBufferSize;
		private readonly int _maxPacketSize;
		/// <summary>
		/// Both are 0 when no valid lengths were given.
		/// </summary>
		private readonly int _maxValidLength;
		private readonly int _minValidLength;

		private byte[] _buffer;
		private int _length;
		private int _offset;
		private readonly object _sync = new object();

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="startFlag">包起始标志</param>
		/// <param name="endFlag">包结束标志</param>
		/// <param name="validLengths">包有效长度集合</param>
		/// <param name="maxPacketSize">包最大长度限制</param>
		/// <param name="initBufferSize">初始缓冲区大小，必须大于零</param>
		public Packet(byte[] startFlag = null, byte[] endFlag = null, int[] validLengths = null, int maxPacketSize = 65536, int initBufferSize = 0x2000)
		{
			this._startFlag = (startFlag != null && startFlag.Length > 0) ? startFlag.ToArray() : ReadOnlyMemory<byte>.Empty;
			this._endFlag = (endFlag != null && endFlag.Length > 0) ? endFlag.ToArray() : ReadOnlyMemory<byte>.Empty;
			// Example: {10, 20, 10} becomes {20, 10}, so the maximum is 20 and the minimum is 10.
			this._validLengths = (validLengths ?? Array.Empty<int>()).Distinct().OrderByDescending(x => x).ToArray();
			this._maxValidLength = this._validLengths.Length > 0 ? this._validLengths[0] : 0;
			this._minValidLength = this._validLengths.Length > 0 ? this._validLengths[^1] : 0;
			this._maxPacketSize = maxPacketSize;
			// Math.Max lets the allocation below succeed, so the check further down is what
			// rejects a non-positive size.
			this._initialBufferSize = Math.Max(initBufferSize, 1);
			this._buffer = new byte[this._initialBufferSize];

			// 验证是否至少提供了一种分包方式
			if (this._startFlag.IsEmpty && this._endFlag.IsEmpty && this._validLengths.Length == 0)
				throw new ArgumentException("必须至少提供起始标志、结束标志或有效长度之一。");

			if (this._maxPacketSize <= 0)
				throw new ArgumentException("maxPacketSize 必须大于零。", nameof(maxPacketSize));

			if (initBufferSize <= 0)
				throw new ArgumentException("initBufferSize 必须大于零。", nameof(initBufferSize));

			// Every length must be between 1 and maxPacketSize.
			if (this._validLengths.Any(l => l <= 0 || l > this._maxPacketSize))
				throw new ArgumentException("validLengths 集合项必须大于零且小于等于 _maxPacketSize。", nameof(validLengths));

			if (this._startFlag.Length > this._maxPacketSize || this._endFlag.Length > this._maxPacketSize)
				throw new ArgumentException("起始或结束标志长度不能超过 maxPacketSize。", nameof(maxPacketSize));
		}

		/// <summary>
		/// 获取当前缓冲区里未处理的数据长度
		/// </summary>
		public int BufferedLength
		{
			get
			{
				lock (this._sync)
				{
					return this._length - this._offset;
				}
			}
		}

		/// <summary>
		/// 获取包最大长度限制
		/// </summary>
		public int MaxPacketSize => this._maxPacketSize;

		/// <summary>
		/// 解析数据流，返回所有完整数据包
		/// </summary>
		public List<byte[]> Parse(ReadOnlySpan<byte> data)
		{
			// Empty input returns a new empty list without taking the lock.
			if (data.IsEmpty)
				return [];

			lock (this._sync)
			{
				var packets = new List<byte[]>();

				while (!data.IsEmpty)
				{
					// Example: 150000 bytes with a maximum of 65536 are fed as 65536, 65536 and
					// 18928, with extraction after each chunk.
					int chunk = Math.Min(data.Length, this._maxPacketSize);
					this.AppendChunk(data[..chunk]);
					this.ExtractPackets(packets);
					data = data[chunk..];
				}

				return packets;
			}
		}

		/// <summary>
		/// 返回当前缓冲区中剩余的残余数据并清空缓冲区
		/// </summary>
		public byte[] Flush()
		{
			lock (this._sync)
			{
				if (this._offset >= this._length)
				{
					this.ResetCore();
					return [];
				}

				int remaining = this._length - this._offset;
				var data = new byte[remaining];
				this._buffer.AsSpan(this._offset, remaining).CopyTo(data);
				this.ResetCore();
				return data;
			}
		}

		/// <summary>
		/// 重置缓冲区状态
		/// </summary>
		public void Reset()
		{
			lock (this._sync)
				this.ResetCore();
		}

		#region 私有方法

		private void ResetCore()
		{
			this._length = 0;
			this._offset = 0;

			// An enlarged buffer goes back to its initial size.
			if (this._buffer.Length > this._initialBufferSize)
				this._buffer = new byte[this._initialBufferSize];
		}

		/// <summary>
		/// 向缓冲区末尾追加数据
		/// </summary>
		private void AppendChunk(ReadOnlySpan<byte> data)
		{
			this.EnsureCapacityForAppend(data.Length);
			data.CopyTo(this._buffer.AsSpan(this._length));
			this._length += data.Length;
		}

		/// <summary>
		/// 保证 _buffer 有足够空间容纳 extra 字节
		/// </summary>
		private void EnsureCapacityForAppend(int extra)
		{
			// Unread bytes are moved to the front so the capacity check counts only live data.
			int rem = this._length - this._offset;

			// 先压缩前端垃圾数据
			if (this._offset > 0)
			{
				if (rem > 0)
					this._buffer.AsSpan(this._offset, rem).CopyTo(this._buffer);

				this._length = rem;
				this._offset = 0;
			}

			// 防止半包堆积导致OOM：如果无法产生完整包且积压数据已超大，强制丢弃旧数据（安全裁剪）
			if (rem >= this._maxPacketSize)
			{
				// 保留尾部 (_maxPacketSize - 1) 字节，以便后续追加能找到匹配结尾
				int keep = Math.Max(this._maxPacketSize - 1, 0);

				// keep is 0 only when maxPacketSize is 1.
				if (keep == 0)
				{
					// 不保留任何旧数据，直接清空
					this.ResetCore();
					rem = 0;
				}
				else
				{
					// Example: maximum 100 and rem 120 give keep 99 and start 21, so bytes 21..119
					// move to the front and the oldest 21 are lost.
					int start = rem - keep;
					this._buffer.AsSpan(start, keep).CopyTo(this._buffer);
					this._length = keep;
					rem = keep;
				}
			}

			int need = rem + extra;
			if (need <= this._buffer.Length)
				return;

			int newSize = this._buffer.Length;

			// Example: capacity 8192 and need 20000 double to 16384 and then 32768; checked throws
			// OverflowException past int.MaxValue.
			while (newSize < need)
				newSize = checked(newSize * 2);

			var newBuffer = new byte[newSize];
			// Offset is already 0 here, so rem equals _length.
			rem = this._length - this._offset;

			if (rem > 0)
				this._buffer.AsSpan(this._offset, rem).CopyTo(newBuffer);

			this._buffer = newBuffer;
			this._length = rem;
			this._offset = 0;
		}

		/// <summary>
		/// 数据包切分算法 (Index-Pointer 模式 & 早返回)
		/// 在无包可切时安全退出
		/// </summary>
		private void ExtractPackets(List<byte[]> packets)
		{
			var contentSpan = this._buffer.AsSpan(0, this._length);
			int p = this._offset;

			while (p < this._length)
			{
				// 仅在寻找头部的临时切片上进行切割，不污染外层循环指针
				var currentSlice = contentSpan[p..];

				// Only a start flag can fail to match. The last startFlag.Length - 1 bytes are
				// kept because a flag may span chunks; for example a 3-byte flag over a 10-byte
				// slice discards 8 bytes.
				if (!this.TryFindPacketStart(currentSlice, out int si))
				{
					// 没找到起始标志，但保留尾部用于下次拼接
					int keepLen = Math.Max(0, this._startFlag.Length - 1);
					int discard = Math.Max(0, currentSlice.Length - keepLen);
					p += discard;
					break;
				}

				int sAbs = p + si;
				int cAbs = sAbs + this._startFlag.Length;

				if (cAbs > this._length)
				{
					p = sAbs;
					break;
				}

				// 精确切割用于解析包尾的切片（不修改外层索引 p）
				var innerSlice = contentSpan[cAbs..];

				if (this.TryFindPacketEnd(innerSlice, sAbs, this._length, out int eAbs))
				{
					int actualLen = eAbs - sAbs;

					if (actualLen <= 0)
					{
						p = sAbs + 1;
					}
					else if (actualLen > this._maxPacketSize)
					{
						// A packet that is too long is abandoned by moving one byte past its start
						// and scanning again.
						p = sAbs + 1;
					}
					else
					{
						var packet = new byte[actualLen];
						this._buffer.AsSpan(sAbs, actualLen).CopyTo(packet);
						packets.Add(packet);
						// The scan resumes at the packet end; in start-flag-only mode that is the
						// next start flag.
						p = eAbs;
					}
				}
				else
				{
					// Waits for more data up to the longest valid length or maxPacketSize.
					// Example: a wait limit of 20, sAbs 0 and 21 buffered bytes gives up this
					// start.
					int maxWait = this._validLengths.Length > 0 ? this._maxValidLength : this._maxPacketSize;
					if (this._length - sAbs > maxWait)
						p = sAbs + 1;
					else
					{
						p = sAbs;
						break;
					}
				}
			}

			this._offset = p;
			this.CompactIfNeeded();
		}

		/// <summary>
		/// 从切片中查找包起始位置
		/// </summary>
		private bool TryFindPacketStart(ReadOnlySpan<byte> span, out int startIndex)
		{
			if (this._startFlag.IsEmpty)
			{
				startIndex = 0;
				return true;
			}

			// IndexOf returns the first match in the slice.
			startIndex = span.IndexOf(this._startFlag.Span);
			return startIndex >= 0;
		}

		/// <summary>
		/// 在包内容切片中查找包结束位置
		/// </summary>
		private bool TryFindPacketEnd(
			ReadOnlySpan<byte> contentSpan,
			int startAbs,
			int bufLen,
			out int endAbs)
		{
			endAbs = -1;

			// When valid lengths exist they decide the end, and a flag search is not done.
			if (this._validLengths.Length > 0)
				return this.TryFindEndByValidLengths(contentSpan, startAbs, bufLen, out endAbs);

			return this.TryFindEndByFlags(contentSpan, startAbs, out endAbs);
		}

		/// <summary>
		/// 按有效长度集合匹配结束标志
		/// </summary>
		private bool TryFindEndByValidLengths(ReadOnlySpan<byte> contentSpan, int startAbs, int bufLen, out int endAbs)
		{
			endAbs = -1;

			// 数据不够最短有效长度则等待
			if (this._minValidLength > 0 && startAbs + this._minValidLength > bufLen)
				return false;

			int sLen = this._startFlag.Length;
			int eLen = this._endFlag.Length;

			foreach (int vLen in this._validLengths)
			{
				// Lengths not yet fully buffered are skipped. With {20, 10} and 15 bytes buffered,
				// 20 is skipped and 10 is tried.
				if (startAbs + vLen > bufLen)
					continue;

				if (!this._endFlag.IsEmpty)
				{
					// The offset is relative to the content after the start flag. Example: vLen
					// 10, sLen 2 and eLen 1 give 7, which is the packet's last byte.
					int endIdx = vLen - sLen - eLen;

					if (endIdx >= 0 && endIdx <= contentSpan.Length - eLen)
					{
						if (contentSpan.Slice(endIdx, eLen).SequenceEqual(this._endFlag.Span))
						{
							endAbs = startAbs + vLen;
							return true;
						}
					}
				}
				else
				{
					// 无结束标志时仅靠长度切割
					endAbs = startAbs + vLen;
					// Without an end flag the longest length already buffered wins, so with {20,
					// 10} and 15 bytes a 10-byte packet is cut.
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// 按起始/结束标志查找
		/// </summary>
		private bool TryFindEndByFlags(
			ReadOnlySpan<byte> contentSpan,
			int startAbs,
			out int endAbs)
		{
			endAbs = -1;

			if (!this._endFlag.IsEmpty)
			{
				int endRel = contentSpan.IndexOf(this._endFlag.Span);

				if (endRel >= 0)
				{
					// Example: sAbs 0, a 2-byte start flag, endRel 5 and a 1-byte end flag give
					// endAbs 8, with both flags included.
					endAbs = startAbs + this._startFlag.Length + endRel + this._endFlag.Length;
					return true;
				}

				return false;
			}

			if (!this._startFlag.IsEmpty)
			{
				// In start-flag-only mode the last packet stays buffered until another start flag
				// arrives or Flush returns it.
				int nextStartRel = contentSpan.IndexOf(this._startFlag.Span);

				if (nextStartRel >= 0)
				{
					endAbs = startAbs + this._startFlag.Length + nextStartRel;
					return true;
				}

				return false;
			}

			return false;
		}

		/// <summary>
		/// 压缩 / 收缩缓冲区
		/// </summary>
		private void CompactIfNeeded()
		{
			if (this._offset == 0)
			{
				// 没有剩余已处理数据，直接按需收缩缓冲区
				this.ShrinkBufferIfNeeded(this._length);
				return;
			}

			int remaining = this._length - this._offset;

			if (remaining == 0)
			{
				// Reset takes _sync again, which lock allows on the thread that already holds it.
				this.Reset();
				return;
			}

			// 如果偏移量小于缓冲区容量的 25%，暂时不压缩，减少频繁内存移动
			if (this._offset < this._buffer.Length >> 2)
				return;

			// 执行内存块移动
			this._buffer.AsSpan(this._offset, remaining).CopyTo(this._buffer);
			// Reached only when the consumed bytes are at least a quarter of capacity, such as
			// 2048 of 8192; smaller offsets wait for EnsureCapacityForAppend.
			this._length = remaining;
			this._offset = 0;

			// 压缩后检查是否可以收缩缓冲区
			this.ShrinkBufferIfNeeded(remaining);
		}

		/// <summary>
		/// 当缓冲区过大且数据量较小时，将缓冲区收缩回初始大小
		/// </summary>
		private void ShrinkBufferIfNeeded(int remaining)
		{
			if (this._buffer.Length <= this._initialBufferSize) return;

			// Unread data larger than the initial size keeps the enlarged buffer.
			if (remaining > this._initialBufferSize) return;

			var newBuffer = new byte[this._initialBufferSize];

			if (remaining > 0)
				this._buffer.AsSpan(0, remaining).CopyTo(newBuffer);

			this._buffer = newBuffer;
		}

		#endregion
	}
}
