/*
 * Gates editor controls and project edits by licence edition, and runs the account sign-in flow
 * that sets that edition. Three UI passes enable, relabel or hide controls. When they hide an
 * element they first record its display style or enabled state in _freeHidden,
 * _limitedAppearanceHidden or _freeDisabledSections, so a later pass with more access can restore
 * it. RequireEdition, ValidateProjectAccess and ValidateFreeInputEdit check an action, a project
 * or an edit before it takes effect, either by opening a dialog or by throwing. ShowAccountDialog
 * and SubmitAccount feed the AccountRequest coroutine, which validates the reply, sets _edition,
 * token and lease, and then calls UpdateAccountAccess; SignOut bumps _accountGeneration so that
 * any request still in flight is ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using System.Text;
using UnityEngine.Networking;

namespace SubwooferPhysics.UnityDemo {
public sealed partial class SubwooferPhysicsDemo : MonoBehaviour {
    /// <summary>
    /// Pro here needs both a signed-in state and an effective edition of exactly Pro, so the
    /// controls below stay disabled while signed out even if _edition says Pro.
    /// </summary>
    void UpdateEditionRanking(){
        bool pro=SignedIn&&EffectiveEdition==ZennoRoEdition.Pro;
        _dualOpposed.SetEnabled(pro);
        _invertedDriver.SetEnabled(pro);
        // Flare radius only applies to the "aero" port shape, so it needs Pro and that shape
        // together.
        _flareRadius.SetEnabled(pro&&_project.Enclosure.PortShape=="aero");
        _flareRadius.label="Flare radius · PRO · "+(_project.DisplayUnits=="Imperial"?"in":"cm");
        // Without Pro only the first three design names are offered. The current model's name is
        // set without notify, so shortening the list fires no change callback.
        var modelFoldout=_modelDrawer?.Query<Foldout>().ToList().FirstOrDefault(f=>f.text=="Finish color / tint");if(modelFoldout!=null)modelFoldout.SetEnabled(pro);var drivers=new List<string>(DriverPresets.DesignNames.Take(pro?DriverPresets.DesignNames.Length:3));_driverPreset.choices=drivers;_driverPreset.SetValueWithoutNotify(DriverPresets.DesignName(_project.Driver.VisualModel));
        _newBraceType.choices=pro?new List<string>{"Window","Cross window","Open window","Rod"}:new List<string>{"Window"};
        _newBraceOrientation.choices=pro?new List<string>(BraceGeometry.Orientations):new List<string>{"Transverse"};
        // Forcing the only remaining choices keeps the shown values inside the shortened lists
        // after losing Pro.
        if(!pro){_newBraceType.SetValueWithoutNotify("Window");_newBraceOrientation.SetValueWithoutNotify("Transverse");}
        // If a brace is being edited (_editingBrace is zero or more), its editor is rebound so it
        // picks up the new choice lists.
        if(_modelDrawer!=null)foreach(var button in _modelDrawer.Query<Button>().ToList().Where(b=>b.text=="Rotate 90°"))button.SetEnabled(pro);_newBraceOrientation.SetEnabled(pro);if(_editingBrace>=0)BindBraceChoices();
        _seriesDrivers.label=pro?"Drivers in series":"Drivers in series · max 2 total";_parallelBranches.label=pro?"Parallel branches":"Parallel branches · max 2 total";_portCount.label="Port count · max "+MaximumPortCount;
        // A pending brace placement that itself needs Pro is cancelled, so it cannot be placed
        // after losing access.
        if(!pro&&_braceCandidate!=null&&EditionPolicy.Required(_braceCandidate)==ZennoRoEdition.Pro)CancelNewBrace();
    }
    void UpdateProConstructionAccess(){
        // basic is true before licensing is ready, so controls are not locked while the state is
        // unknown, or when a signed-in _edition is allowed Pro.
        bool basic=!_licensingReady||(SignedIn&&EditionPolicy.Allows(_edition,ZennoRoEdition.Pro));
        // Thickness and hole controls also need the decorative baffle to be switched on.
        _decorativeBaffle?.SetEnabled(basic);_decorativeThickness?.SetEnabled(basic&&_project.Enclosure.DecorativeBaffle);_decorativeHole?.SetEnabled(basic&&_project.Enclosure.DecorativeBaffle);
        // Free accounts can study the documented default slot arrangements
        // without enabling advanced 3D port editing or construction controls.
        _slotLayout?.SetEnabled(basic||HasFreeAccess);
        // With licensing ready and no Pro access, the layout list is cut to the three single-slot
        // choices. Otherwise, including before licensing is ready, the full list for the current
        // horizontal or vertical slot orientation is used.
        if(_slotLayout!=null&&!basic&&_licensingReady){
            _slotLayout.choices=new List<string>{"Left side","Right side","Center"};
            _slotLayout.label="Slot layout";
        }else if(_slotLayout!=null){
            _slotLayout.label="Slot layout · PRO";
            _slotLayout.choices=new List<string>(_project.Enclosure.HorizontalSlot?new[]{"Bottom","Top","Center","Top and bottom","Free duct (legacy)"}:new[]{"Left side","Right side","Center","Dual sides","Free duct (legacy)"});
        }
        // Mouth A/B controls only apply when the enclosure uses a shared slot.
        _horizontalSlot?.SetEnabled(basic);_slotMouthA?.SetEnabled(basic&&_project.Enclosure.UsesSharedSlot);_slotMouthB?.SetEnabled(basic&&_project.Enclosure.UsesSharedSlot);
        _edgeEditor?.SetEnabled(basic);
        // Visibility is refreshed last, so hiding works on the enable states just set.
        UpdateFreeFeatureVisibility();
    }
    void UpdateFreeFeatureVisibility(){
        // The original display is recorded only the first time, so repeated passes never overwrite
        // the saved style with None; null elements are skipped.
        void Hide(VisualElement element){if(element==null)return;if(!_freeHidden.ContainsKey(element))_freeHidden.Add(element,element.style.display);element.style.display=DisplayStyle.None;}
        bool hide=_licensingReady&&EffectiveEdition==ZennoRoEdition.Free;
        // Free can use mature default driver cards/appearances. Limited reveals
        // only the one-by-one design selector and the immutable T/S gauges.
        var appearance=_driverPreset?.GetFirstAncestorOfType<Foldout>();
        // This compares by enum order, so every edition below Pro gets the limited appearance
        // drawer.
        bool freeAppearance=_licensingReady&&EffectiveEdition<ZennoRoEdition.Pro;
        if(appearance!=null){appearance.text=freeAppearance?"Driver appearance":"Driver Appearance - PRO";appearance.SetEnabled(!_licensingReady||HasFreeAccess);}
        if(!freeAppearance){
            foreach(var pair in _limitedAppearanceHidden)pair.Key.style.display=pair.Value;
            _limitedAppearanceHidden.Clear();
        }else if(appearance!=null){
            // The children are copied with ToArray before being changed. Every child except the
            // design selector and the first three T/S fields is hidden, so _tsFields must hold at
            // least three entries.
            foreach(var child in appearance.contentContainer.Children().ToArray())
                if(child!=_driverPreset&&child!=_tsFields[0]&&child!=_tsFields[1]&&child!=_tsFields[2]){if(!_limitedAppearanceHidden.ContainsKey(child))_limitedAppearanceHidden.Add(child,child.style.display);child.style.display=DisplayStyle.None;}
        }
        // When leaving Free, every saved display style and enabled state is put back and the maps
        // are cleared, so the next Free pass records fresh originals.
        if(!hide){
            foreach(var pair in _freeHidden)pair.Key.style.display=pair.Value;
            _freeHidden.Clear();
            foreach(var pair in _freeDisabledSections)pair.Key.SetEnabled(pair.Value);
            _freeDisabledSections.Clear();
            return;
        }
        // Paid construction: PRO models/mounting/appearance and BASIC project
        // organization/tuning controls.
        foreach(var element in new VisualElement[]{_prefabTab?.parent,_feet,_footModel,_dualOpposed,_horizontalSlot,_slotHeight,_flareRadius,_slotMouthA,_slotMouthB,_portFoldCount,_driverMountFace,_invertedDriver})Hide(element);
        if(_modelDrawer!=null)
            foreach(var fold in _modelDrawer.Query<Foldout>().ToList()){
                string text=fold.text??"";
                // Foldouts are matched by title text: any title containing "PRO" or "BASIC", or
                // one of the fixed section names.
                if(text.Contains("PRO")||text.Contains("BASIC")||fold.text=="Bracing"||fold.text=="Baffle construction"||fold.text=="Finish color / tint")Hide(fold);
                // These sections are also disabled, with their enabledSelf recorded first so the
                // restore step can bring back the earlier state.
                if(fold.text=="Driver & T/S parameters"||text.StartsWith("Losses")||fold.text=="Amplifier"){Hide(fold);if(!_freeDisabledSections.ContainsKey(fold))_freeDisabledSections.Add(fold,fold.enabledSelf);fold.SetEnabled(false);}
            }
        if(_modelDrawer!=null)
            foreach(var label in _modelDrawer.Query<Label>().ToList()){
                string text=label.text??"";
                if(text.StartsWith("Click a port in 3D")||text.StartsWith("Mouth side A/B creates"))Hide(label);
            }
        // The mount face is hidden only for slot ports. For other shapes, a face hidden earlier is
        // restored and removed on its own, because the bulk restore only runs when leaving Free.
        if(_project.Enclosure.PortShape=="slot")Hide(_mountFace);else if(_freeHidden.TryGetValue(_mountFace,out var original)){_mountFace.style.display=original;_freeHidden.Remove(_mountFace);}
        // Tuning is hidden for sealed enclosures and restored one element at a time, like the
        // mount face, when the kind changes back.
        var tuningFold=_tuningControls?.GetFirstAncestorOfType<Foldout>();
        if(tuningFold!=null){
            if(_project.Enclosure.Kind=="sealed")Hide(tuningFold);
            else if(_freeHidden.TryGetValue(tuningFold,out var tuningOriginal)){tuningFold.style.display=tuningOriginal;_freeHidden.Remove(tuningFold);}
        }
        if(_studioRail!=null)
            foreach(var button in _studioRail.Query<Button>().ToList())if(button.text=="Build")Hide(button);
        var hint=_appRoot?.Q<Label>(className:"viewport-hint");
        // The hint is chosen by priority: an active brace preview first, then the exploded view,
        // then the default drag text.
        if(hint!=null)hint.text=(_braceCandidate!=null?"Drag the brace preview to position":_viewport.Exploded?"Exploded assembly · select Assemble to edit":"Drag the woofer to move")+"  ·  Right-drag: orbit  ·  Middle-drag: pan";
    }
    /// <summary>
    /// Returns true to let the action go ahead, and everything passes before licensing is ready.
    /// For example, a signed-in Free account asking for Basic gets a help message, while a
    /// signed-out user gets the account dialog.
    /// </summary>
    bool RequireEdition(ZennoRoEdition required){
        if(!_licensingReady)return true;
        if(required==ZennoRoEdition.Free&&HasFreeAccess)return true;
        if(SignedIn&&EditionPolicy.Allows(_edition,required))return true;
        if(!SignedIn)ShowAccountDialog();
        else ShowHelp($"Requires {required}","Your account has "+_edition+". Refresh your licence after an upgrade. Your project is unchanged.");
        return false;
    }
    /// <summary>
    /// Unlike RequireEdition this throws rather than prompting. A Free-level project passes without
    /// an account only when HasFreeAccess is set.
    /// </summary>
    void ValidateProjectAccess(SubwooferProjectFile project){
        if(!_licensingReady)return;
        ZennoRoEdition required=EditionPolicy.Required(project);
        if(required==ZennoRoEdition.Free&&HasFreeAccess)return;
        if(!SignedIn)throw new InvalidOperationException("Sign in to use Basic / Pro. Free needs no account.");
        if(!EditionPolicy.Allows(_edition,required))throw new InvalidOperationException("This design requires "+required+". Your account has "+_edition+".");
    }
    /// <summary>
    /// before holds the project as it was before the edit, and this method changes it. The allowed
    /// fields are copied over from the current project so they never count as a change; any other
    /// difference in driver, amplifier or Qa/Ql/Qp then throws.
    /// </summary>
    void ValidateFreeInputEdit(SubwooferProjectFile before){
        if(!_licensingReady||EffectiveEdition!=ZennoRoEdition.Free)return;
        // Even Free may inspect its fixed first driver and port. Editing the
        // immutable simplified inputs still requires paid access.
        before.Driver.FrameDiameterCentimeter=_project.Driver.FrameDiameterCentimeter;
        before.Driver.CutoutDiameterCentimeter=_project.Driver.CutoutDiameterCentimeter;
        before.Driver.FlangeHeightMillimeter=_project.Driver.FlangeHeightMillimeter;
        before.Driver.CoilCount=_project.Driver.CoilCount;before.Driver.CoilConnection=_project.Driver.CoilConnection;
        before.Driver.VisualModel=_project.Driver.VisualModel;
        // The check compares JsonUtility output, so only fields that JsonUtility serializes are
        // compared.
        if(JsonUtility.ToJson(before.Driver)!=JsonUtility.ToJson(_project.Driver)
           ||JsonUtility.ToJson(before.Amplifier)!=JsonUtility.ToJson(_project.Amplifier)
           ||before.Enclosure.Qa!=_project.Enclosure.Qa||before.Enclosure.Ql!=_project.Enclosure.Ql||before.Enclosure.Qp!=_project.Enclosure.Qp)
            throw new InvalidOperationException("Driver T/S, loss and amplifier settings require Basic or Pro.");
    }
    void ShowAccountDialog(){
        // Any open dialog is closed first so only one is ever shown.
        CloseAccountDialog();
        _accountDialog=new VisualElement{name="account-dialog",style={paddingLeft=24,paddingRight=24,paddingTop=24,paddingBottom=24,backgroundColor=new Color(0.07f,0.1f,0.15f)}};
        _accountDialog.Add(new Label("ZennoRo · Choose Free or sign in for Basic / Pro"));
        // The signed-in branch shows status, licence notice and offline expiry, and returns before
        // any login fields are built.
        if(SignedIn){
            _accountDialog.Add(new Label(_accountStatus.text){style={whiteSpace=WhiteSpace.Normal}});
            if(!string.IsNullOrEmpty(_accountLicenceNotice))_accountDialog.Add(new Label(_accountLicenceNotice){style={whiteSpace=WhiteSpace.Normal}});
            // Expires is Unix seconds, shown in local time.
            if(_offlineProof!=null)_accountDialog.Add(new Label("Offline access expires "+DateTimeOffset.FromUnixTimeSeconds(_offlineProof.Expires).ToLocalTime().ToString("g")+". Connect and sign in to renew."));
            // Refresh sends a session request with no body, which makes it a GET, and only when no
            // request is already running.
            _accountDialog.Add(ActionButton("Refresh licence",()=>{if(!_accountBusy)StartCoroutine(AccountRequest("/v1/session",null));},"quiet-button"));
            _accountDialog.Add(ActionButton("Sign out",SignOut,"quiet-button"));_accountDialog.Add(ActionButton("Close",CloseAccountDialog,"quiet-button"));PresentAccountDialog();return;
        }
        _accountDialog.Add(new Label("Free: sealed and bass-reflex designs, up to two drivers with full wiring, left/right/center slotports and up to two round ports. No registration or internet connection required."){style={whiteSpace=WhiteSpace.Normal}});
        _accountDialog.Add(ActionButton("Continue with Free",ContinueWithFree,"primary-button"));
        _loginEmail=new TextField("Email"){value=_accountEmail??"",maxLength=254};
        _loginPassword=new TextField("Password"){isPasswordField=true,maxLength=128};
        // Only debug builds that point at a loopback account URL prefill the fields from
        // environment variables.
        if(UnityEngine.Debug.isDebugBuild&&_accountUrl!=null&&new Uri(_accountUrl).IsLoopback){
            _loginEmail.value=Environment.GetEnvironmentVariable("ZENNORO_STUDIO_TEST_EMAIL")??_loginEmail.value;
            _loginPassword.value=Environment.GetEnvironmentVariable("ZENNORO_STUDIO_TEST_PASSWORD")??"";
        }
        _accountDialog.Add(_loginEmail);_accountDialog.Add(_loginPassword);
        _loginMessage=new Label(_accountUrl==null?"Paid account service unavailable. You can still continue with Free.":"Basic / Pro: register and verify your email on the website before purchase, then sign in here. Password: 12–128 characters."){style={whiteSpace=WhiteSpace.Normal}};
        _accountDialog.Add(_loginMessage);
        // The buttons are kept in fields so AccountRequest can disable them while a request is
        // running.
        _signInButton=ActionButton("Sign in",()=>SubmitAccount(false),"primary-button");_registerButton=ActionButton("Register / buy Basic or Pro on website",()=>Application.OpenURL($"{_accountUrl}/account/index.html"),"quiet-button");
        _accountDialog.Add(_signInButton);_accountDialog.Add(_registerButton);
        if(_accountUrl!=null)_accountDialog.Add(ActionButton("Password / verification help",()=>Application.OpenURL($"{_accountUrl}/account/recover.html"),"quiet-button"));
        _signInButton.SetEnabled(_accountUrl!=null&&!_accountBusy);_registerButton.SetEnabled(_accountUrl!=null&&!_accountBusy);
        // Close is offered only when free access exists; otherwise the dialog is left through
        // sign-in or Continue with Free.
        if(HasFreeAccess)_accountDialog.Add(ActionButton("Close",CloseAccountDialog,"quiet-button"));
        PresentAccountDialog();_loginEmail.Focus();
    }
    /// <summary>
    /// register set to true posts to the register route instead of login.
    /// </summary>
    void SubmitAccount(bool register){
        if(_accountBusy||_accountUrl==null)return;
        // Checks locally for the 12-character minimum; on failure it returns with the typed
        // password left in place.
        if(_loginPassword.value.Length<12||string.IsNullOrWhiteSpace(_loginEmail.value)){_loginMessage.text="Enter your email and a password of at least 12 characters.";return;}
        // The credentials are kept while the request runs so a successful login can save them to
        // the vault; the password field is cleared before sending.
        _pendingLoginEmail=_loginEmail.value.Trim();_pendingLoginPassword=_loginPassword.value;
        string body=JsonUtility.ToJson(new LoginBody{email=_pendingLoginEmail,password=_pendingLoginPassword,releaseId="1.17.0"});
        _loginPassword.value="";StartCoroutine(AccountRequest(register?"/v1/register":"/v1/login",body));
    }
    /// <summary>
    /// The generation is captured at the start. If SignOut bumps it while waiting, the reply is
    /// dropped without touching state, and SignOut resets _accountBusy itself.
    /// </summary>
    IEnumerator AccountRequest(string route,string body){
        if(_accountUrl==null)yield break;
        _accountBusy=true;bool retrySavedLogin=false;int generation=_accountGeneration;double started=Time.realtimeSinceStartupAsDouble;
        _signInButton?.SetEnabled(false);_registerButton?.SetEnabled(false);
        // A login body is re-serialized with deviceId added when an offline device id is known.
        if(route=="/v1/login"&&body!=null&&_offlineLicence?.Device!=null){var loginBody=JsonUtility.FromJson<LoginBody>(body);loginBody.deviceId=_offlineLicence.Device;body=JsonUtility.ToJson(loginBody);}
        // In versioned, non-sandbox mode, login maps to /v2/login and session maps to /v2/session
        // with the escaped release id as a query; other routes, such as register, stay as they
        // are.
        string accountRoute=_versionedAccounts&&!_sandboxAccounts?(route=="/v1/login"?"/v2/login":route=="/v1/session"?"/v2/session?releaseId="+Uri.EscapeDataString("1.17.0"):route):route;
        using(var request=new UnityWebRequest($"{_accountUrl}{accountRoute}",body==null?"GET":"POST")){
            if(_offlineLicence?.Device!=null)request.SetRequestHeader("X-ZennoRo-Device",_offlineLicence.Device);
            // The request times out after 15 seconds and refuses any redirect.
            request.downloadHandler=new DownloadHandlerBuffer();request.timeout=15;request.redirectLimit=0;
            if(body!=null){request.uploadHandler=new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));request.SetRequestHeader("Content-Type","application/json");}
            if(_accountToken!=null)request.SetRequestHeader("Authorization","Bearer "+_accountToken);
            yield return request.SendWebRequest();
            if(generation!=_accountGeneration)yield break;
            if(request.result!=UnityWebRequest.Result.Success){
                // Revocation, deletion and device replacement all produce 401.
                if(request.responseCode==401){
                    _accountToken=null;_leaseUntil=0;
                    if(route=="/v1/session")retrySavedLogin=true;
                    else{WindowsAccountVault.Clear(_accountUrl);_offlineLicence?.Clear();}
                }
                // Definite non-transient rejection must not feed a stale offline
                // pass back into the next session response.
                if(request.responseCode>0&&request.responseCode<500&&request.responseCode!=429&&request.responseCode!=401)_offlineLicence?.Clear();
                // Codes 400 and 503 get their own messages only in versioned mode; any other
                // failure shows the generic text.
                if(_loginMessage!=null)
                    _loginMessage.text=request.responseCode==401?"Check your email and password, verify your email, or sign in again.":request.responseCode==429?"Too many attempts. Wait a minute and try again.":request.responseCode==400&&_versionedAccounts?"This software release is not available from the licence service yet.":request.responseCode==503&&_versionedAccounts?"The versioned licence service is not available yet. Please try again later.":"Account service unavailable. Check your connection and try again.";
            }else if(route=="/v1/register"){
                // A reply that cannot be parsed is ignored and the default message shown.
                AccountMessage status=null;try{status=JsonUtility.FromJson<AccountMessage>(request.downloadHandler.text);}catch(Exception){}
                _loginMessage.text=string.IsNullOrWhiteSpace(status?.message)?"Check your email for the next step, then sign in.":status.message;
            }else{
                AccountReply reply=null;bool valid=false;
                try{
                    reply=JsonUtility.FromJson<AccountReply>(request.downloadHandler.text);
                    // The edition must parse and be defined, since TryParse also accepts numbers.
                    // The lease must be 1–300 seconds, the email must be non-blank and a login
                    // must carry a token; any failure lands in the catch as invalid.
                    if(reply==null||!Enum.TryParse(reply.edition,out ZennoRoEdition reported)||!Enum.IsDefined(typeof(ZennoRoEdition),reported)
                       ||reply.leaseSeconds<=0||reply.leaseSeconds>300||string.IsNullOrWhiteSpace(reply.email)
                       ||(route=="/v1/login"&&string.IsNullOrEmpty(reply.token)))throw new InvalidOperationException();
                    if(_versionedAccounts&&!_sandboxAccounts){
                        // Live versioned replies must also match the protocol, environment and
                        // release id, with owned at or above reported. updateRequired must equal
                        // reported<owned: for example, owned Pro and reported Basic needs it to be
                        // true.
                        if(reply.licenceProtocol!=2||reply.environment!="live"
                           ||reply.releaseId!="1.17.0"||!Enum.TryParse(reply.ownedEdition,out ZennoRoEdition owned)||!Enum.IsDefined(typeof(ZennoRoEdition),owned)||owned<reported
                           ||reply.updateRequired!=(reported<owned))throw new InvalidOperationException();
                    }
                    valid=true;}catch(Exception){valid=false;}
                if(valid){
                    // Parse cannot fail here because the edition was already validated above.
                    _edition=(ZennoRoEdition)Enum.Parse(typeof(ZennoRoEdition),reply.edition);_accountEmail=reply.email;
                    if(_versionedAccounts&&!_sandboxAccounts){if(_edition==ZennoRoEdition.Free||string.IsNullOrEmpty(reply.offlineLicence))_offlineLicence?.Clear();else _offlineLicence?.Accept(reply.offlineLicence);}
                    _accountLicenceNotice=_versionedAccounts&&reply.updateRequired?$" · Your {reply.ownedEdition} purchase is retained. This release needs newer update rights. Latest covered release: {reply.latestEligibleRelease??"contact support"}.":"";
                    if(route=="/v1/login"){
                        _accountToken=reply.token;
                        // Credentials are saved only in a Windows player, outside sandbox and
                        // loopback, and only when a password is pending; if saving fails, a note
                        // is added to the notice.
                        if(Application.platform==RuntimePlatform.WindowsPlayer&&!_sandboxAccounts&&!new Uri(_accountUrl).IsLoopback
                           &&_pendingLoginPassword!=null&&!WindowsAccountVault.Save(_accountUrl,_pendingLoginEmail,_pendingLoginPassword))_accountLicenceNotice+=" · Automatic sign-in could not be saved on this device.";
                    }
                    // The lease counts from the request start, so time in transit uses it up. For
                    // example, started 100.0 with leaseSeconds 300 gives 400.0.
                    _leaseUntil=started+reply.leaseSeconds;CloseAccountDialog();
                }else{
                    // An invalid reply drops the offline licence, token and lease, so access stays
                    // locked.
                    _offlineLicence?.Clear();
                    _accountToken=null;_leaseUntil=0;if(_loginMessage!=null)_loginMessage.text="Invalid licence response. Access remains locked.";
                }
            }
        }
        _pendingLoginEmail=_pendingLoginPassword=null;
        // The next refresh is due 60 seconds after the request completes, and UpdateAccountAccess
        // applies the new state.
        _accountBusy=false;_nextAccountRefresh=Time.realtimeSinceStartupAsDouble+60;_signInButton?.SetEnabled(true);_registerButton?.SetEnabled(true);UpdateAccountAccess();
        // After a session 401, one login is tried with the vault credentials; if that login also
        // gets 401, the vault is cleared.
        if(retrySavedLogin&&!_sandboxAccounts&&WindowsAccountVault.Load(_accountUrl,out string e,out string p)){_pendingLoginEmail=e;_pendingLoginPassword=p;StartCoroutine(AccountRequest("/v1/login",JsonUtility.ToJson(new LoginBody{email=e,password=p,releaseId="1.17.0"})));}
    }
    /// <summary>
    /// Recovery is saved before the state is cleared. The old token is kept so it can be revoked
    /// after the local sign-out, and the generation bump discards any reply still in flight.
    /// </summary>
    void SignOut(){
        SaveRecovery();
        WindowsAccountVault.Clear(_accountUrl);_offlineLicence?.Clear();_offlineProof=null;
        _pendingLoginEmail=_pendingLoginPassword=null;
        string old=_accountToken;_accountGeneration++;_accountToken=null;_leaseUntil=0;_accountBusy=false;_accountLicenceNotice="";UpdateAccountAccess();ShowAccountDialog();
        if(old!=null&&_accountUrl!=null)StartCoroutine(RevokeSession(old));
    }
}
}
