/*
 * Delegate returning a byte array for a given rva and count.
 */
namespace MoreRewards.Core;

public delegate byte[] ReadModule(int rva, int count);
