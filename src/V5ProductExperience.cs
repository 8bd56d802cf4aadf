/*
 * Enumerates help actions and workflow entry points, each with explicit integer values starting at
 * zero.
 */
namespace VideoWorkbench;
internal enum ProductHelpAction { None=0, Settings=1, Tasks=2 }
internal enum WorkflowEntry { Overview=0, Captions=1, Shots=2, Keyword=3, Overlay=4, Translation=5, Templates=6, Batch=7, Story=8, Establish=9 }
