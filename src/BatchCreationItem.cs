/*
 * Holds one batch entry's source path, title, task id and its state, stage, error and result text,
 * with the name taken from the path.
 */
using System; using System.IO; namespace VideoWorkbench;
internal sealed class BatchCreationItem{public Guid Id{get;set;}=Guid.NewGuid();public string Name=>Path.GetFileName(Source);public string Source{get;set;}="";public string Title{get;set;}="";public Guid TaskId{get;set;}=Guid.NewGuid();public string State{get;set;}="待处理";public string Stage{get;set;}="";public string Error{get;set;}="";public string Result{get;set;}="";}
