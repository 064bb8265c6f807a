/*
 * Keeps KeyValueDictionary in step with the stored key-value items. The constructor loads every
 * stored item into it, Create and Update push the model after the base class saves it, and Delete
 * removes the entry before the base class deletes it.
 */
using System.Collections.Generic;
using ServerManagerLibrary;
using ServerManagerService;
using XPlatformShared;
using XPlatformShared.Protocols;

public class KeyValuesObject : BaseNameDatObject<KeyValueModel, KeyValuesDat>, IKeyValuesObject {
    public static KeyValuesObject Instance;
    private const string OBJECT_NAME = "Key Values Object";
    private const string OBJECT_DESC = "Implements key values CRUD.";

    public KeyValuesObject() : base("6B454FA02A464463B0E4DEC84B711547", OBJECT_NAME, OBJECT_DESC, new KeyValuesDat()) {
        Instance = this;
        KeyValueDictionary.RepaceRange(dat.Items);
    }

    [ObjectInterface]
    public override KeyValueModel Create(object s, KeyValueModel m) {
        m = base.Create(s, m);
        KeyValueDictionary.Set(m);
        return m;
    }

    [ObjectInterface]
    public override uint Update(object s, KeyValueModel m) {
        uint id = base.Update(s, m);
        KeyValueDictionary.Set(m);
        return id;
    }

    [ObjectInterface]
    public KeyValueModel GetKeyValue(object sender, uint id) {
        // The argument is logged only when debug logging is on.
        if (Logger.Instance._LogDebug) Log(sender, Level.Debug, $"GetKeyValue: {id}");
        return dat.GetItem(id);
    }

    [ObjectInterface]
    public override void Delete(object sender, uint id) {
        // An unknown id returns quietly, leaving both the dictionary and the store unchanged.
        if (dat.GetItem(id) == null) return;
        KeyValueDictionary.Remove(id);
        base.Delete(sender, id);
    }

    public void RemoveReferences(uint id) {
        KeyValueModel kvPair = dat.GetItem(id);
    }
}
