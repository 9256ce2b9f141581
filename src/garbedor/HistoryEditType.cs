/*
 * Names three kinds of history edit: Manual, History and Completion.
 */
namespace garbedor
{
    enum HistoryEditType { Manual, History, Completion }
}
