/*
 * Sorts media into video, image or audio, with the fixed integer values 0, 1 and 2.
 */
namespace VideoWorkbench;
public enum MediaKind { Video=0, Image=1, Audio=2 }
