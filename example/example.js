// Calls every job of UniversalIntegrator through edge-js, against the stand-in program PaymentDesk.
process.env.EDGE_USE_CORECLR = 1;
const path = require('path');
const edge = require('edge-js');

const assemblyFile = path.join(__dirname, '../src/bin/Debug/net10.0/UniversalIntegrator.dll');
const job = (methodName) => {
  const call = edge.func({ assemblyFile, typeName: 'UniversalIntegrator.MainMethods', methodName });
  return (input) => new Promise((resolve, reject) => call(input, (error, result) => error ? reject(error) : resolve(result)));
};
const show = (name, result) => console.log(name + ': ' + JSON.stringify(result, null, 1));

const field = (path) => ({ location: 'control', path });
const schema = {
  processName: 'PaymentDesk',
  windowTitlePrefix: 'Patient Payment',
  chartNumberPath: field('main/txtChartNumber'),
  firstNamePath: field('txtFirstName'),
  lastNamePath: field('txtLastName'),
  cellphonePath: field('txtCellphone'),
  emailPath: field('txtEmail'),
  amountPath: field('main/txtAmount'),
  transactionIdPath: field('txtTransactionId'),
};

(async () => {
  const processes = await job('ListProcesses')(null);
  show('ListProcesses', processes);
  const desk = processes.find((p) => p.Name === 'PaymentDesk');
  const windows = await job('ListWindows')(desk.Id);
  show('ListWindows', windows);
  show('ListFormFields', await job('ListFormFields')(windows[0].WindowHandle));
  show('GetFormFieldPath', await job('GetFormFieldPath')({ windowHandle: windows[0].WindowHandle, automationId: 'txtAmount' }));
  show('ReceivePayment', await job('ReceivePayment')(schema));
  const payload = { amount: 99.95, chartNumber: '2002', firstName: 'Grace', lastName: 'Hopper', transactionId: 'TX-42' };
  show('PostPayment', await job('PostPayment')({ paymentSchema: JSON.stringify(schema), paymentPayload: JSON.stringify(payload) }));
  show('ReceivePayment', await job('ReceivePayment')(schema));
})().catch((error) => { console.error(error); process.exit(1); });
